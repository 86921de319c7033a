namespace Lornelix.Core;

/// <summary>
/// Escolhe URLs de stream (principal + espelhos) e tenta tocar, com
/// retry exponencial em rede, usando o adaptador IPlayer.
/// </summary>
public sealed class PlaybackCoordinator(IPlayer player)
{
    /// <summary>
    /// Escolhe entre URLs de stream da mídia e fallbacks disponíveis.
    /// Retorna null quando nenhuma URL é reproduzível.
    /// </summary>
    public async Task<Uri?> PlayAsync(IReadOnlyList<Uri> candidates, long resume, PlayerSettings settings, CancellationToken ct)
    {
        var attempt = 0;
        // RetryCount is clamped to 0..5, so there are at most six full passes over every
        // candidate, in list order.
        while (attempt <= Math.Clamp(settings.RetryCount, 0, 5))
        {
            foreach (var candidate in candidates)
            {
                // Cancellation is checked before each candidate, not only between passes.
                ct.ThrowIfCancellationRequested();
                if (await player.TryPlayAsync(
                    candidate,
                    resume,
                    Math.Clamp(settings.CacheMs, 200, 10000),
                    ct))
                {
                    return candidate;
                }
            }

            // The waits are 1, 2, 4, 8 and 8 seconds, capped at 8, and there is no wait after the
            // final pass.
            if (attempt < Math.Clamp(settings.RetryCount, 0, 5))
            {
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, attempt))),
                    ct);
            }
            attempt++;
        }
        return null;
    }
}
