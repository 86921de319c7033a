/*
 * Builds one programme guide by downloading XMLTV feeds, matching their channels to a catalogue's
 * live items and merging the programmes for each item. RefreshAsync walks the configured or
 * default sources and expands each templated URL once per requested country. For each distinct URL
 * it reuses a cached snapshot or downloads the feed, detects gzip and streams the XML through
 * ParseAsync. Live items are matched by manual mapping, then a unique EPG id, then a unique
 * Normalize-d name; matched entries are shifted by the offset and kept unless they overlap entries
 * the item already holds.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>Streams up to six enabled XMLTV sources, expanded per country, into one guide snapshot, with at most 25k channels and 50k entries per source.</summary>
public sealed class MultiEpgService
{
    /// <summary>
    /// Set only by the constructor; _store holds both the per-URL snapshots and the merged guide.
    /// </summary>
    private HttpClient _http; private Storage _store; private SafeLog _log;
    public MultiEpgService(HttpClient http, Storage store, SafeLog log) { _http = http; _store = store; _log = log; }
    /// <summary>
    /// Templates without a {country placeholder are fetched once whatever countries are chosen; the
    /// third entry is disabled by default.
    /// </summary>
    public static EpgSource[] Defaults => [new("EPGShare01", "https://epgshare01.online/epgshare01/epg_ripper_{country}1.xml.gz", true), new("IPTV-EPG", "https://iptv-epg.org/files/epg-{countryLower}.xml", true), new("EPG.PW · experimental", "https://epg.pw/xmltv/epg_{country}.xml.gz", false), new("EPGShare01 · complementar", "https://epgshare01.online/epgshare01/epg_ripper_{country}2.xml.gz", true), new("PlutoTV · programação FAST", "https://i.mjh.nz/PlutoTV/{countryLower}.xml.gz", true), new("Samsung TV Plus · programação FAST", "https://i.mjh.nz/SamsungTVPlus/all.xml.gz", true)];
    public static string Expand(string template, string country)
    {
        var code = country == "UK" ? "GB" : country; // UK is handled as its ISO code GB
        // The first template gets a special suffix: GB is written back as UK, and US, CA and BE
        // use 2 instead of 1. For "US" it yields the same URL as the fourth default, so the `seen`
        // set in RefreshAsync fetches it only once.
        if (template.Contains("epgshare01.online/epgshare01/epg_ripper_{country}1.xml.gz", StringComparison.OrdinalIgnoreCase)) return template.Replace("{country}1", (code == "GB" ? "UK" : code) + ((code == "US" || code == "CA" || code == "BE") ? "2" : "1"));
        // Full names fill {countryName} placeholders; a code with no entry falls back to itself.
        var names = new Dictionary<string, string> { ["BR"] = "Brazil", ["US"] = "Usa", ["GB"] = "Unitedkingdom", ["PT"] = "Portugal", ["ES"] = "Spain", ["AR"] = "Argentina", ["CA"] = "Canada", ["FR"] = "France", ["DE"] = "Germany", ["IT"] = "Italy", ["MX"] = "Mexico", ["AU"] = "Australia", ["NZ"] = "Newzealand", ["CL"] = "Chile", ["CO"] = "Colombia", ["PL"] = "Poland", ["NL"] = "Netherlands" }.GetValueOrDefault(code, code);
        return template.Replace("{country}", code).Replace("{countryLower}", code.ToLowerInvariant()).Replace("{countryName}", names).Replace("{countryNameLower}", names.ToLowerInvariant());
    }
    /// <summary>
    /// Uppercases, drops a country prefix such as "BR: ", turns &amp; into AND, strips codec tags,
    /// a trailing ".XX" country suffix and quality words, then keeps only letters and digits. "BR:
    /// Globo HD" becomes "GLOBO" and "A&amp;E.US" becomes "AANDE". "HDTV" keeps its HD because the
    /// quality words need word boundaries.
    /// </summary>
    public static string Normalize(string name) => Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(name.ToUpperInvariant(), @"^(?:BR|US|GB|UK|PT|ES|AR|CA|FR|DE|IT|MX|AU|NZ|CL|CO|PL|NL)\s*[-|:]\s*", "").Replace("&", "AND"), @"\[(?:ALT|H265|H264|HEVC)\]|\((?:ALT|H265|H264|HEVC)\)", ""), @"\.(?:BR|US|GB|UK|PT|ES|AR|CA|FR|DE|IT|MX|AU|NZ|CL|CO|PL|NL)$", ""), @"\b(?:HD|FHD|SD|UHD|4K|8K|H265|H264|HEVC|1080P|720P)\b", ""), @"[^\p{L}\p{N}]", "");
    /// <summary>
    /// "br, uk;br" gives ["BR","UK"]; fewer than 1 or more than 12 codes, or any token that is not
    /// two letters, throws.
    /// </summary>
    public static string[] Countries(string value) { var c = value.ToUpperInvariant().Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray(); if (c.Length is < 1 or > 12 || c.Any(x => !Regex.IsMatch(x, "^[A-Z]{2}$"))) throw new ArgumentException("Informe de 1 a 12 códigos de países, como BR, US, UK e PT."); return c; }
    public async Task<GuideSnapshot> RefreshAsync(string profile, IReadOnlyList<MediaItem> catalogue, EpgPreferences options, bool force, CancellationToken ct)
    {
        // Countries is validated before the empty-catalogue shortcut, so a bad country list throws
        // even with no live items.
        var live = catalogue.Where(x => x.Kind == ContentKind.Live).ToArray(); var countries = Countries(options.Countries);
        var entries = new Dictionary<string, List<EpgEntry>>(); var channels = new List<GuideChannel>(); var failures = 0; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (live.Length == 0) return new([], [], DateTimeOffset.UtcNow, 0);
        // These sets let ParseAsync keep programmes only for channels that could match a live
        // item; empty EpgIds are left out.
        var names = live.Select(x => Normalize(x.Name)).ToHashSet(); var ids = live.Select(x => x.EpgId).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase); var mappings = options.Mappings ?? new();
        // Take(6) runs before the Enabled filter, so disabled sources among the first six reduce
        // the count and any source after the sixth is never read.
        foreach (var source in (options.Sources ?? Defaults).Take(6).Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Url)))
        {
            var sourceCountries = source.Url.Contains("{country") ? countries : [""];
            foreach (var country in sourceCountries)
            {
                ct.ThrowIfCancellationRequested();
                var url = Expand(source.Url, country); if (!seen.Add(url)) continue;
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
                // The scope hash covers every live item's id, name and EpgId plus the mapping
                // targets, so a catalogue or mapping change misses the cache. This matters because
                // the cached snapshot was filtered by those values.
                var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', live.Select(x => x.Id + ":" + x.Name + ":" + x.EpgId)) + string.Join('|', mappings.Values)))); var key = profile + ":external-guide:" + hash + ":" + scope;
                GuideSnapshot? snapshot = null;
                try
                {
                    // force skips this read, but the fallback read after a failure still happens.
                    if (!force) snapshot = _store.Cached<GuideSnapshot>(key, false);
                    if (snapshot is null)
                    {
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); // linked to the caller's token, with its own 45-second ceiling
                        // When this deadline fires, the OperationCanceledException is not from ct,
                        // so the general catch counts it as a failure.
                        deadline.CancelAfter(TimeSpan.FromSeconds(45));
                        using var response = await _http.GetAsync(SourceValidation.Http(url), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                        // The size guard only applies when the server sends Content-Length.
                        response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > 40_000_000) throw new InvalidDataException("Use uma fonte por país.");
                        var raw = new BufferedStream(await response.Content.ReadAsStreamAsync(deadline.Token));
                        Exception? parseFailure = null;
                        try
                        {
                            byte[] prefix = new byte[2];
                            // Two bytes are sniffed for the gzip magic 31,139. A shorter body
                            // returns fewer bytes instead of throwing.
                            int prefixed = await raw.ReadAtLeastAsync(prefix, 2, false, deadline.Token);
                            using var combined = new PrefixStream(prefix.AsMemory(0, prefixed), raw); // no seeking; no O(source) replay buffer
                            using GZipStream? decoded = prefixed == 2 && prefix[0] == 31 && prefix[1] == 139 ? new GZipStream(combined, CompressionMode.Decompress) : null;
                            // The manual set holds mapped channel keys in the same "hash:id" form
                            // that ParseAsync builds.
                            snapshot = await Task.Run(() => ParseAsync(decoded ?? (Stream)combined, hash, source.Name, names, ids, mappings.Values.ToHashSet(), deadline.Token), deadline.Token);
                            if (snapshot.Entries.Count == 0 && _store.Cached<GuideSnapshot>(key, true) is { Entries.Count: > 0 } cached && cached.Entries.Any(x => x.End > DateTimeOffset.UtcNow)) throw new InvalidDataException("Guia sem programação válida; mantendo cache."); // an all-invalid or empty complement cannot replace a good active snapshot
                            // A fresh snapshot is kept for three hours under the per-URL key.
                            _store.Cache(key, snapshot, TimeSpan.FromHours(3));
                        }
                        catch (Exception error) { parseFailure = error; }
                        if (raw is not null) await raw.DisposeAsync(); // awaited boundary before the catch—never synchronous disposal on the request thread
                        // Rethrowing with its original stack lets the outer catch log it and fall
                        // back to the cache.
                        if (parseFailure is not null) ExceptionDispatchInfo.Capture(parseFailure).Throw();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception error) { failures++; _log.Write("epg.external.failure", error); snapshot = _store.Cached<GuideSnapshot>(key, true); }
                // After a failure with nothing cached, the source adds nothing, but it is still
                // counted in failures.
                if (snapshot is null) continue; channels.AddRange(snapshot.Channels);
                // DistinctBy(Key) is needed because ParseAsync emits one channel record per
                // display-name alias, all with the same key.
                var allChannels = snapshot.Channels.DistinctBy(x => x.Key).ToDictionary(x => x.Key); var exactIndex = snapshot.Channels.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.DistinctBy(c => c.Key).ToArray(), StringComparer.OrdinalIgnoreCase); var exactNames = snapshot.Channels.GroupBy(x => Normalize(x.Name)).ToDictionary(x => x.Key, x => x.DistinctBy(c => c.Key).ToArray());
                var grouped = snapshot.Entries.GroupBy(x => x.ChannelId).ToDictionary(x => x.Key, x => x.ToArray());
                foreach (var item in live)
                {
                    // One list per live item is shared across sources, so earlier sources win any
                    // overlapping time slot.
                    var list = entries.ContainsKey(item.Id) ? entries[item.Id] : entries[item.Id] = [];
                    // A mapped item whose target key is absent from this source gets no match and
                    // does not fall back. An id or name shared by more than one distinct key is
                    // treated as ambiguous and skipped.
                    GuideChannel? matched = null; if (mappings.TryGetValue(item.Id, out var selected)) matched = allChannels.GetValueOrDefault(selected); else { var exact = exactIndex.GetValueOrDefault(item.EpgId); if (exact?.Length == 1) matched = exact[0]; else { var fallback = exactNames.GetValueOrDefault(Normalize(item.Name)); if (fallback?.Length == 1) matched = fallback[0]; } }
                    if (matched is null) continue;
                    foreach (var entry in grouped.GetValueOrDefault(matched.Key) ?? [])
                    {
                        // With OffsetMinutes -180, a 21:00–22:00 entry becomes 18:00–19:00 and is
                        // re-keyed to the live item's id.
                        var shifted = entry with { ChannelId = item.Id, Start = entry.Start.AddMinutes(options.OffsetMinutes), End = entry.End.AddMinutes(options.OffsetMinutes) };
                        // The overlap test is half-open: 19:00–20:00 is kept next to 18:00–19:00,
                        // but 18:30–19:30 is dropped.
                        if (!list.Any(x => x.Start < shifted.End && x.End > shifted.Start)) list.Add(shifted);
                    }
                }
            }
        }
        // Channels from all sources are deduplicated by key and capped at 25,000 records.
        var result = new GuideSnapshot(entries.Values.SelectMany(x => x).ToList(), channels.DistinctBy(x => x.Key).Take(25000).ToList(), DateTimeOffset.UtcNow, failures);
        // The merged guide is stored under the profile key alone, separate from the per-URL
        // entries.
        _store.Cache(profile + ":external-guide", result, TimeSpan.FromHours(3)); return result;
    }
    /// <summary>
    /// Uses the same precedence as RefreshAsync over a whole snapshot; the id step needs a
    /// non-empty EpgId, and an unmatched mapping returns null.
    /// </summary>
    public static GuideChannel? Match(GuideSnapshot data, MediaItem item, Dictionary<string, string> mappings) => mappings.TryGetValue(item.Id, out var selected) ? data.Channels.FirstOrDefault(x => x.Key == selected) : data.Channels.Where(x => item.EpgId.Length > 0 && string.Equals(x.Id, item.EpgId, StringComparison.OrdinalIgnoreCase)).DistinctBy(x => x.Key).ToArray() is [var exact] ? exact : data.Channels.Where(x => Normalize(x.Name) == Normalize(item.Name)).DistinctBy(x => x.Key).ToArray() is [var fallback] ? fallback : null;
    public static async Task<GuideSnapshot> ParseAsync(Stream stream, string sourceKey, string sourceName, HashSet<string> names, HashSet<string> ids, HashSet<string> manual, CancellationToken ct)
    {
        var entries = new List<EpgEntry>(); var channels = new List<GuideChannel>(); var relevant = new HashSet<string>();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 160_000_000 });
        // The time window is fixed once per parse, so every programme is judged against the same
        // instant.
        var current = DateTimeOffset.UtcNow;
        // ReadFromAsync consumes the whole element, so no extra ReadAsync follows it. The 25,000
        // cap counts alias records, not channel elements. A channel is relevant when its id, a
        // normalized display name or its key is wanted. A programme is kept only if its channel
        // element appeared earlier, fewer than 50,000 are stored, both dates parse, stop follows
        // start and it ends within 14 hours before or starts within 7 days after now. Descriptions
        // are cut to 1,000 characters.
        while (!reader.EOF) { ct.ThrowIfCancellationRequested(); if (reader.NodeType != XmlNodeType.Element || reader.Name is not ("channel" or "programme")) { await reader.ReadAsync(); continue; } var element = (XElement)await XNode.ReadFromAsync(reader, ct); if (element.Name.LocalName == "channel") { var id = (string?)element.Attribute("id") ?? ""; if (id.Length > 0 && channels.Count < 25_000) { var key = sourceKey + ":" + id; var displayNames = element.Elements("display-name").Select(x => x.Value).ToArray(); var name = displayNames.FirstOrDefault() ?? id; foreach (var alias in displayNames.DefaultIfEmpty(name)) channels.Add(new(key, id, alias, sourceName)); if (ids.Contains(id) || displayNames.Any(x => names.Contains(Normalize(x))) || manual.Contains(key)) relevant.Add(key); } continue; } var cid = sourceKey + ":" + (string?)element.Attribute("channel"); if (!relevant.Contains(cid) || entries.Count >= 50_000 || !XmlTvParser.TryDate((string?)element.Attribute("start"), out var start) || !XmlTvParser.TryDate((string?)element.Attribute("stop"), out var stop) || stop <= start || stop < current.AddHours(-14) || start > current.AddDays(7)) continue; entries.Add(new(cid, (string?)element.Element("title") ?? "Sem título", start, stop, ((string?)element.Element("desc") ?? "").Substring(0, Math.Min(1000, ((string?)element.Element("desc") ?? "").Length)), null)); }
        // Failures are counted by RefreshAsync, so a parse always reports zero.
        return new(entries, channels, current, 0);
    }
}
