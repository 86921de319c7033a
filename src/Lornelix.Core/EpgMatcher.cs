/*
 * Picks the next programme-guide entries for a media item. Entries that have already ended are
 * dropped first. A match is then tried on the trimmed, case-insensitive channel id against the
 * item's EpgId. If nothing matches, the item's Name or EpgId is compared against each entry's
 * ChannelNames. At most three entries are returned, earliest start first.
 */
namespace Lornelix.Core;

public static class EpgMatcher
{
    public static IReadOnlyList<EpgEntry> Upcoming(IEnumerable<EpgEntry> entries, MediaItem item, DateTimeOffset now)
    {
        var upcoming = entries.Where(x => x.End > now).ToArray();
        var byId = string.IsNullOrWhiteSpace(item.EpgId)
            ? Array.Empty<EpgEntry>()
            : upcoming.Where(x => string.Equals(x.ChannelId.Trim(), item.EpgId.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (byId.Length == 0)
        {
            var byName = upcoming.Where(x => x.ChannelNames?.Any(n => string.Equals(n.Trim(), item.Name.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(item.EpgId) && string.Equals(n.Trim(), item.EpgId.Trim(), StringComparison.OrdinalIgnoreCase)) == true).ToArray();
            // A name match is kept only when every matching entry carries the same ChannelId, so
            // names shared by channels "a" and "b" give an empty result.
            if (byName.Select(x => x.ChannelId).Distinct().Count() == 1)
                byId = byName;
        }

        return byId.OrderBy(x => x.Start).Take(3).ToArray();
    }
}
