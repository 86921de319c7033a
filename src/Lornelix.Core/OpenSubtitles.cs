/*
 * Builds and checks subtitle search requests from catalog items, and offers helpers for filtering
 * results. Create takes a movie or episode, gets the title, year, season and episode from names
 * and item numbers, strips tags, and returns the request only if Valid accepts it. Normalize folds
 * accents and punctuation away so language codes can be compared, and LooksLikeSrt screens
 * downloaded text before it is used.
 */
using System.Text.RegularExpressions;

namespace Lornelix.Core;

public sealed record SubtitleRequest(
    string Title,
    string Year = "",
    bool Series = false,
    int Season = 0,
    int Episode = 0,
    string ImdbId = "",
    string TmdbId = "")
{
    /// <summary>
    /// Title must be 1 to 200 characters, and each ID is either empty or well formed; series
    /// requests also need episode 1 to 999.
    /// </summary>
    public bool Valid =>
        Title.Length is > 0 and <= 200 &&
        Regex.IsMatch(Year, @"^(?:\d{4})?$") &&
        Regex.IsMatch(ImdbId, @"^(?:tt\d{5,12})?$") &&
        Regex.IsMatch(TmdbId, @"^\d{0,12}$") &&
        (!Series || Season is >= 0 and <= 999 && Episode is > 0 and <= 999) &&
        Season >= 0 && Episode >= 0;
}

public sealed record SubtitlePayload(string Status, string Text = "", string Source = "");

public static class SubtitleIdentity
{
    public static SubtitleRequest? Create(MediaItem item, MediaItem? parent = null)
    {
        if (item.Kind is not (ContentKind.Movie or ContentKind.Episode)) return null;
        var episode = item.Kind == ContentKind.Episode;
        // Episodes take their title from the parent series when one is given, otherwise from their
        // own name.
        string raw = episode ? parent?.Name ?? item.Name : item.Name;
        string year = Regex.Match(raw, @"\((19\d{2}|20\d{2})\)") is { Success: true } y ? y.Groups[1].Value : "";
        var match = Regex.Match(item.Name, @"\bS(\d{1,3})\s*E(\d{1,3})\b", RegexOptions.IgnoreCase);
        int season = item.SeasonNumber;
        int ep = item.EpisodeNumber;
        if (match.Success)
        {
            // Explicit item numbers win; the SxxEyy marker only fills values still zero.
            if (season == 0) season = int.Parse(match.Groups[1].Value);
            if (ep == 0) ep = int.Parse(match.Groups[2].Value);
        }
        // With no parent, the episode name must carry a marker, and the title is what precedes it,
        // so "Show (2019) - S01E02" becomes "Show (2019)", then "Show" once line tags and the year
        // are removed.
        if (episode && parent is null)
        {
            var marker = Regex.Match(raw, @"\bS\d{1,3}\s*E\d{1,3}\b", RegexOptions.IgnoreCase);
            if (!marker.Success) return null;
            raw = raw[..marker.Index].Trim(' ', '-');
        }
        string title = Regex.Replace(raw, @"\[(?:L|D|LEG|DUB|LEGENDADO|DUBLADO|HD|FHD|4K)\]|\((?:19|20)\d{2}\)", "", RegexOptions.IgnoreCase).Trim();
        var q = new SubtitleRequest(title, year, episode, season, ep, episode ? parent?.ImdbId ?? "" : item.ImdbId, episode ? parent?.TmdbId ?? "" : item.TmdbId);
        return q.Valid ? q : null;
    }

    /// <summary>
    /// Decomposes accents, drops marks and non-alphanumerics, then lowercases, so "pt-BR" becomes
    /// "ptbr" and "Português" becomes "portugues".
    /// </summary>
    public static string Normalize(string value) =>
        new string(value.Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
            .ToArray()).ToLowerInvariant();

    public static bool Portuguese(string language) => new[] { "br", "pt", "ptbr", "ptpt", "pob", "por", "portuguese", "portugues", "brazilian" }
        .Contains(Normalize(language));

    /// <summary>
    /// Accepts text of at most two million characters that has at least one SRT timing line and no
    /// HTML markup.
    /// </summary>
    public static bool LooksLikeSrt(string text) =>
        text.Length <= 2_000_000 && Regex.IsMatch(text, @"\d{2}:\d{2}:\d{2}[,.]\d{3}\s*-->\s*\d{2}:\d{2}:\d{2}[,.]\d{3}") && !text.Contains("<html", StringComparison.OrdinalIgnoreCase);
}
