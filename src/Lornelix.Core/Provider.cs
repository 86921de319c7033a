/*
 * Provider contract for loading a profile's catalog, a series' episodes, and candidate playback
 * addresses for a chosen format.
 */
namespace Lornelix.Core;

public enum ContentKind { Live, Movie, Series, Episode }

public interface IContentProvider
{
    Task<IReadOnlyList<MediaItem>> GetCatalogAsync(AccessProfile profile, CancellationToken ct);
    Task<IReadOnlyList<MediaItem>> GetEpisodesAsync(AccessProfile profile, MediaItem series, CancellationToken ct);
    IReadOnlyList<Uri> GetPlaybackCandidates(AccessProfile profile, MediaItem item, StreamFormat format);
}
