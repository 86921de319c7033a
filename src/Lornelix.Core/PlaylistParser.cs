/*
 * Turns M3U text into media items one line at a time. An #EXTINF line is held as pending info, and
 * the next accepted URL line uses it for its quoted attributes, its title and a kind guessed from
 * group-title or the file extension. Each item's id is the SHA-256 hex of its absolute URL, so
 * repeated URLs collapse to their first occurrence. EpgAddress separately searches the whole text
 * for a guide address attribute.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lornelix.Core;

/// <summary>
/// Parser M3U/M3U8 com EXTINF, tvg-id, tipos de mídia e endereço EPG em cabeçalho.
/// Resolve URLs relativas contra a origem.
/// </summary>
public static partial class PlaylistParser
{
    [GeneratedRegex(@"([\w-]+)=""([^""]*)""")]
    private static partial Regex Attributes();

    /// <summary>
    /// Converte texto M3U/M3U8 em itens de mídia.
    /// URLs relativas são resolvidas a partir da origem; itens sem mídia válida são ignorados.
    /// </summary>
    public static IReadOnlyList<MediaItem> Parse(string text, Uri? origin = null)
    {
        var pending = new List<MediaItem>();
        string? info = null;
        foreach (var raw in text.Split('\n'))
        {
            // The byte-order mark is stripped after whitespace, so a first line starting with it
            // is still recognised.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                info = line;
                continue;
            }
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (!Uri.TryCreate(line, UriKind.Absolute, out var uri))
            {
                // A relative line is only usable when an origin is given. Otherwise the pending
                // info is cleared so that it cannot attach to a later URL.
                if (origin is null || !Uri.TryCreate(origin, line, out uri))
                {
                    info = null;
                    continue;
                }
            }
            // Any other scheme, such as rtmp, is dropped along with its pending info.
            if (uri.Scheme is not ("http" or "https" or "file"))
            {
                info = null;
                continue;
            }

            // If a key repeats in the info line, the later value overwrites the earlier one.
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (info is not null)
                foreach (Match match in Attributes().Matches(info))
                    attributes[match.Groups[1].Value] = match.Groups[2].Value;

            // The title starts after the first comma outside quotes, so group-title="A, B",News
            // yields the title "News".
            var comma = -1;
            var inQuote = false;
            if (info is not null)
                for (var index = 0; index < info.Length; index++)
                {
                    if (info[index] == '"') inQuote = !inQuote;
                    if (info[index] == ',' && !inQuote) { comma = index; break; }
                }

            // With no info line or no comma, the title is the URL's file name; an empty result
            // becomes "Sem título" below.
            var title = comma >= 0 ? info![(comma + 1)..].Trim() : Path.GetFileName(uri.LocalPath);
            var category = attributes.GetValueOrDefault("group-title", "Sem categoria");
            // The series check runs first, so the group "Filmes e Séries" becomes Episode, not
            // Movie.
            var kind = category.Contains("serie", StringComparison.OrdinalIgnoreCase) || category.Contains("série", StringComparison.OrdinalIgnoreCase)
                ? ContentKind.Episode
                : category.Contains("filme", StringComparison.OrdinalIgnoreCase) || category.Contains("movie", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(uri.AbsolutePath, @"\.(mp4|mkv|avi)$", RegexOptions.IgnoreCase)
                    ? ContentKind.Movie
                    : ContentKind.Live;

            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
            var logo = attributes.GetValueOrDefault("tvg-logo", "");
            if (logo.Length > 0 && origin is not null && Uri.TryCreate(origin, logo, out var resolvedLogo)) logo = resolvedLogo.AbsoluteUri;
            pending.Add(new MediaItem(id, string.IsNullOrEmpty(title) ? "Sem título" : title, kind, category, uri.AbsoluteUri,
                attributes.GetValueOrDefault("tvg-id", ""), "mp4",
                "", logo, "", ""));
            info = null;
        }
        // DistinctBy keeps the first item for each URL hash.
        return pending.DistinctBy(x => x.Id).ToArray();
    }

    /// <summary>Endereço EPG anunciado em x-tvg-url ou url-tvg.</summary>
    public static string? EpgAddress(string text)
    {
        var match = Regex.Match(text, @"(?:x-tvg-url|url-tvg)=""([^""]+)""", RegexOptions.IgnoreCase);
        // Only the first entry of a comma-separated list is returned.
        return match is { Success: true } ? match.Groups[1].Value.Split(',')[0] : null;
    }
}
