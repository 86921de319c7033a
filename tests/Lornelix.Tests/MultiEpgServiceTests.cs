/*
 * Runs MultiEpgService against guides served by a local TestServer, and checks the static helpers
 * it exposes. Each guide is XMLTV-style text built by Guide, with programmes that began ten
 * minutes ago, so a refresh sees them as current. The first test expands one URL template per
 * country, matches catalogue items to guide channels and checks the time offset. The second makes
 * a cached source fail, and the third covers country parsing, template expansion and name
 * normalization. Each test class instance writes to its own TempFolder, which is disposed together
 * with the shared HttpClient.
 */
using System.Security.Cryptography;
using System.Text;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

public sealed class MultiEpgServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly HttpClient _http = new();
    private bool _failing;

    /// <summary>
    /// Writes the instant in UTC as yyyyMMddHHmmss followed by a literal +0000 offset, the form the
    /// start and stop attributes use.
    /// </summary>
    private static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyyMMddHHmmss") + " +0000";

    private static string Guide(params (string Id, string Name, string Title)[] channels)
    {
        // Every programme runs from ten minutes ago to fifty minutes ahead, so it is airing when
        // the test refreshes.
        var start = DateTimeOffset.UtcNow.AddMinutes(-10);
        return "<tv>" + string.Concat(channels.Select(c => $"<channel id=\"{c.Id}\"><display-name>{c.Name}</display-name></channel>")) +
            string.Concat(channels.Select(c => $"<programme channel=\"{c.Id}\" start=\"{Time(start)}\" stop=\"{Time(start.AddHours(1))}\"><title>{c.Title}</title></programme>")) + "</tv>";
    }

    [Fact]
    public async Task Sources_are_expanded_per_country_and_matched_by_id_name_and_mapping_with_the_offset()
    {
        using var server = new TestServer(request => request.Url!.AbsolutePath switch
        {
            "/guia-br.xml" => TestServer.Text(Guide(("um.br", "Canal Um", "Jornal"), ("dois.br", "Canal Dois", "Novela"))),
            "/guia-gb.xml" => TestServer.Text(Guide(("tres.uk", "Three", "News"), ("outro.uk", "Other", "Quiz"))),
            _ => (404, [])
        });
        // The placeholder is expanded once per configured country; the server answers only the br
        // and gb files, so a zero failure count below shows that UK expands to gb.
        var template = server.Root + "guia-{countryLower}.xml";
        // The mapping for c3 names its source by the SHA-256 hex of the expanded gb address,
        // followed by a colon and the guide channel id.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.Root + "guia-gb.xml")));
        // c1 carries a guide id, c2 can only match by name once its BR prefix and HD suffix are
        // dropped, c3 matches only through the mapping, and the movie m1 should get no entries.
        MediaItem[] catalogue =
        [
            new("c1", "Primeiro", ContentKind.Live, "", "1", "um.br"),
            new("c2", "BR: Canal Dois HD", ContentKind.Live, "", "2"),
            new("c3", "Terceiro", ContentKind.Live, "", "3"),
            new("m1", "Filme", ContentKind.Movie, "", "4")
        ];
        // The 30 is expected to act as a minute offset: programmes that started ten minutes ago
        // must come out starting about twenty minutes from now, as checked below.
        var options = new EpgPreferences(true, "br,uk", 30, [new("Local", template)], new() { ["c3"] = hash + ":tres.uk" });

        var snapshot = await new MultiEpgService(_http, _folder.Store(), _folder.Log()).RefreshAsync("p", catalogue, options, false, CancellationToken.None);

        Assert.Equal(0, snapshot.FailedSources);
        Assert.Equal(["Jornal", "Novela", "News"], snapshot.Entries.OrderBy(x => x.ChannelId).Select(x => x.Title));
        Assert.Equal(["c1", "c2", "c3"], snapshot.Entries.Select(x => x.ChannelId).Order());
        // Guide channels that match no catalogue item are still kept in the snapshot's channel
        // list.
        Assert.Contains(snapshot.Channels, x => x.Name == "Other");
        var shifted = snapshot.Entries.First();
        Assert.InRange(shifted.Start - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(19), TimeSpan.FromMinutes(21));
        Assert.Equal("News", snapshot.Entries.Single(x => x.ChannelId == "c3").Title);
        // Match with an empty mapping still finds dois.br by name alone.
        Assert.Equal(MultiEpgService.Match(snapshot, catalogue[1], []), snapshot.Channels.Single(x => x.Id == "dois.br"));
    }

    [Fact]
    public async Task A_failing_source_is_counted_and_its_cached_guide_kept()
    {
        // The handler reads _failing on every request, so flipping it between refreshes turns the
        // same source into a 500 error.
        using var server = new TestServer(_ => _failing ? (500, []) : TestServer.Text(Guide(("um.br", "Canal Um", "Jornal"))));
        var service = new MultiEpgService(_http, _folder.Store(), _folder.Log());
        MediaItem[] catalogue = [new("c1", "Canal Um", ContentKind.Live, "", "1")];
        var options = new EpgPreferences(Sources: [new("Local", server.Root + "guia.xml")]);
        // This first refresh fills the cache that the failing refresh below falls back on.
        await service.RefreshAsync("p", catalogue, options, true, CancellationToken.None);

        _failing = true;
        var snapshot = await service.RefreshAsync("p", catalogue, options, true, CancellationToken.None);
        Assert.Equal(1, snapshot.FailedSources);
        Assert.Equal("Jornal", Assert.Single(snapshot.Entries).Title);
        // The log line holds the event name and the exception type.
        Assert.Contains("epg.external.failure HttpRequestException", File.ReadAllText(Path.Combine(_folder.Path, "logs", "diagnostic.log")));
    }

    [Fact]
    public void Country_codes_and_templates()
    {
        Assert.Equal(["BR", "UK"], MultiEpgService.Countries("br, uk"));
        // A three-letter code throws.
        Assert.Throws<ArgumentException>(() => MultiEpgService.Countries("BRA"));
        // Expansion depends on both template and country: the first default adds a numbered suffix
        // that differs between US and UK, while the fifth maps UK to a lowercase gb.
        Assert.Equal("https://epgshare01.online/epgshare01/epg_ripper_US2.xml.gz", MultiEpgService.Expand(MultiEpgService.Defaults[0].Url, "US"));
        Assert.Equal("https://epgshare01.online/epgshare01/epg_ripper_UK1.xml.gz", MultiEpgService.Expand(MultiEpgService.Defaults[0].Url, "UK"));
        Assert.Equal("https://i.mjh.nz/PlutoTV/gb.xml.gz", MultiEpgService.Expand(MultiEpgService.Defaults[4].Url, "UK"));
        // The test expects the BR: prefix and FHD suffix to be dropped, so both names normalize to
        // the same value.
        Assert.Equal(MultiEpgService.Normalize("Canal Dois"), MultiEpgService.Normalize("BR: Canal Dois FHD"));
    }

    public void Dispose() { _http.Dispose(); _folder.Dispose(); }
}
