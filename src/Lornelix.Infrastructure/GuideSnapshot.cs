using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>A channel announced by an XMLTV source; Key is unique per source and channel id.</summary>
public sealed record GuideChannel(string Key, string Id, string Name, string Source);

/// <summary>Merged guide entries and the channels of the sources they came from.</summary>
public sealed record GuideSnapshot(IReadOnlyList<EpgEntry> Entries, IReadOnlyList<GuideChannel> Channels, DateTimeOffset Updated, int FailedSources);
