namespace Lornelix.Core;

/// <summary>
/// Estado da sincronização diária do catálogo.
/// </summary>
/// <param name="LastSuccess">Último sucesso, quando houve sucesso.</param>
/// <param name="RetryAfter">Próxima tentativa após falha transitória.</param>
public sealed record CatalogSyncState(DateTimeOffset? LastSuccess = null, DateTimeOffset? RetryAfter = null)
{
    /// <summary>Indica se a sincronização diária pode ocorrer.</summary>
    public bool IsDue(DateTimeOffset now) =>
        (LastSuccess is not { } success || now - success >= TimeSpan.FromDays(1))
        && (RetryAfter is not { } retry || now >= retry);
}

/// <summary>
/// Manifesto de atualização de um canal.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string Channel,
    string InstallerUrl,
    string Sha256,
    long SizeBytes,
    string Notes = "");

/// <summary>
/// Backup pessoal, sem playlists ou cache.
/// </summary>
public sealed record PersonalBackup(
    int Schema,
    PlayerSettings Settings,
    bool ReduceMotion,
    BackupAccess[] Accesses);
