/*
 * Turns XMLTV guide data into program entries. ReadBoundedAsync collects the text in chunks under
 * a size cap, and Parse then loads it as XML without DTD processing or external resolution.
 * Channel display names are grouped by channel id first, so each programme can carry the names of
 * its channel. Programmes with unreadable times or an empty or negative span are dropped, and
 * TryDate handles the compact timestamp and its optional numeric offset.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Lornelix.Core;

public static class XmlTvParser
{
    /// <summary>
    /// Lê texto limitado em qualquer faixa Unicode sem converter para bytes primeiro.
    /// </summary>
    public static async Task<string> ReadBoundedAsync(TextReader reader, CancellationToken ct, int maxCharacters = 80_000_000)
    {
        var text = new System.Text.StringBuilder();
        char[] buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            // Written as a subtraction so that adding the chunk length can never overflow;
            // reaching exactly the limit is still allowed.
            if (text.Length > maxCharacters - read) throw new InvalidDataException("XMLTV excede o limite de tamanho.");
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }

    public static IReadOnlyList<EpgEntry> Parse(string xml)
    {
        // DTDs are ignored and no resolver is set, so entities and external references are not
        // fetched.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersInDocument = 80_000_000
        });
        var doc = XDocument.Load(reader);
        var programs = new List<EpgEntry>();
        // Duplicate channel elements with the same id merge their trimmed display names, with
        // repeats removed.
        var channels = doc.Descendants("channel").Where(x => x.Attribute("id") is not null)
            .GroupBy(x => (string)x.Attribute("id")!).ToDictionary(x => x.Key, x => x.SelectMany(c => c.Elements("display-name")
                .Select(n => n.Value.Trim())).Distinct().ToArray());
        foreach (var program in doc.Descendants("programme"))
        {
            if (!TryDate((string?)program.Attribute("start"), out var start) || !TryDate((string?)program.Attribute("stop"), out var stop) || stop <= start) continue;
            string id = (string?)program.Attribute("channel") ?? "";
            // A missing channel gives an empty id, an unknown id gives null names, and a missing
            // title falls back to a default.
            programs.Add(new EpgEntry(id, (string?)program.Element("title") ?? "Sem título", start, stop, (string?)program.Element("desc") ?? "", channels.GetValueOrDefault(id)));
        }
        return programs;
    }

    public static bool TryDate(string? value, out DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!DateTime.TryParseExact(parts[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) return false;
        TimeSpan offset = TimeSpan.Zero;
        if (parts.Length > 1)
        {
            string zone = parts[1];
            // Offset must be a sign and four digits, no more than fourteen hours, so "-0330" gives
            // minus 210 minutes.
            if (zone.Length != 5 || zone[0] is not ('+' or '-') || !int.TryParse(zone[1..3], out int hours) || !int.TryParse(zone[3..], out int minutes) || hours > 14 || minutes > 59 || (hours == 14 && minutes != 0)) return false;
            offset = TimeSpan.FromMinutes((hours * 60 + minutes) * (zone[0] == '-' ? -1 : 1));
        }
        // The clock time is kept as written and paired with the parsed offset, with no zone
        // conversion.
        result = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), offset);
        return true;
    }
}
