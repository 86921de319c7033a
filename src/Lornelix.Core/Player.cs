/*
 * Playback contract: start at a resume position with a cache size, then control it with positions
 * in milliseconds.
 */
namespace Lornelix.Core;

public interface IPlayer : IDisposable
{
    Task<bool> TryPlayAsync(Uri address, long resumeMs, int cacheMs, CancellationToken ct);
    long PositionMs { get; }
    long DurationMs { get; }
    int Volume { get; set; }
    void Pause();
    void Stop();
    void Seek(long positionMs);
}
