/*
 * Pairs a name and source fingerprint with an array of watch states.
 */
namespace Lornelix.Core;

public sealed record BackupAccess(
    string Name,
    string SourceFingerprint,
    WatchState[] Watches
);
