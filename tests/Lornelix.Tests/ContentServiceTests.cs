using System.IO.Compression;
using System.Net;
using System.Text;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

public sealed class ContentServiceTests : IDisposable
{
    private static readonly string Guide = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><!DOCTYPE tv SYSTEM \"xmltv.dtd\"><tv><channel id=\"um.br\"><display-name>Canal Um</display-name></channel>" +
        "<programme channel=\"um.br\" start=\"20260101100000 +0000\" stop=\"20260101110000 +0000\"><title>Jornal</title></programme></tv>";
    private readonly TempFolder _folder = new();
    private readonly TestServer _server;
    private readonly HttpClient _http = new();
    private string _auth = "1";
    private bool _gzip;

    public ContentServiceTests() => _server = new TestServer(Answer);

    private (int, byte[]) Answer(HttpListenerRequest request)
    {
        if (request.Url!.AbsolutePath.EndsWith("xmltv.php"))
        {
            if (!_gzip) return TestServer.Text(Guide);
            using var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes(Guide));
            return (200, buffer.ToArray());
        }
        string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        return TestServer.Text(request.QueryString["action"] switch
        {
            null => "{\"user_info\":{\"auth\":" + _auth + "}}",
            "get_live_categories" => """[{"category_id":"1","category_name":"Notícias"}]""",
            "get_live_streams" => """[{"stream_id":10,"name":"Canal Um","category_id":"1","stream_icon":"/logos/um.png","epg_channel_id":"um.br"}]""",
            "get_vod_categories" => """[{"category_id":"2","category_name":"Ação"}]""",
            "get_vod_streams" => """[{"stream_id":20,"name":"Filme Dois","category_id":"2","stream_icon":"https://art.example/p.png","container_extension":"mkv","backdrop_path":["/b.jpg"],"plot":"Resumo"}]""",
            "get_series_categories" => """[{"category_id":"3","category_name":"Drama"}]""",
            "get_series" => """[{"series_id":30,"name":"Série Três","category_id":"9","cover":"c.jpg"}]""",
            "get_series_info" => """{"info":{"plot":"Trama","releasedate":"2020-05-01","genre":"Drama"},"episodes":{"2":[{"id":"302","title":"Volta","episode_num":1}],"1":[{"id":"301","title":"Início","episode_num":1,"container_extension":"mkv"}]}}""",
            "get_vod_info" => """{"info":{"plot":"Resumo longo","releasedate":"2019-02-03","duration":"01:40:00","rating":"7.5","genre":"Ação","tmdb_id":"77"}}""",
            "get_short_epg" => $$"""{"epg_listings":[{"title":"{{B64("Jornal da Manhã")}}","description":"{{B64("Notícias")}}","start_timestamp":"1700000000","stop_timestamp":"1700003600"},{"title":"bad","start_timestamp":"5","stop_timestamp":"4"}]}""",
            _ => "[]"
        });
    }

    private AccessProfile Xtream => new("x1", "Servidor", SourceKind.Xtream, _server.Root, "ana", "s3nha", null);
    private ContentService Service(Storage store) => new(_http, store, _folder.Log());

    [Fact]
    public async Task Xtream_catalogue_lists_live_movies_and_series_with_categories_and_artwork_and_saves_sync()
    {
        var store = _folder.Store();
        var reports = new List<CatalogLoadProgress>();
        var items = await Service(store).GetCatalogAsync(Xtream, CancellationToken.None, new SyncProgress(reports));

        var live = Assert.Single(items, x => x.Kind == ContentKind.Live);
        Assert.Equal(("Live:10", "Canal Um", "Notícias", "10", "um.br", _server.Root + "logos/um.png"), (live.Id, live.Name, live.Group, live.Url, live.EpgId, live.ArtworkUrl));
        var movie = Assert.Single(items, x => x.Kind == ContentKind.Movie);
        Assert.Equal(("Ação", "mkv", "https://art.example/p.png", _server.Root + "b.jpg", "Resumo"), (movie.Group, movie.Extension, movie.ArtworkUrl, movie.BackdropUrl, movie.Summary));
        var series = Assert.Single(items, x => x.Kind == ContentKind.Series);
        Assert.Equal(("Series:30", "Sem categoria", _server.Root + "c.jpg"), (series.Id, series.Group, series.ArtworkUrl));
        Assert.Contains(reports, x => x is { Kind: ContentKind.Movie, Completed: true, Count: 1 });
        Assert.NotNull(store.Preference<CatalogSyncState>("catalog-sync:x1")?.LastSuccess);
        Assert.Equal(3, store.Cached<List<MediaItem>>("x1:catalog")!.Count);
    }

    [Fact]
    public async Task A_connection_test_saves_nothing_and_a_refused_login_throws()
    {
        var store = _folder.Store();
        await Service(store).GetCatalogAsync(Xtream, CancellationToken.None, null!, persist: false);
        Assert.Null(store.Cached<List<MediaItem>>("x1:catalog", true));
        Assert.Null(store.Preference<CatalogSyncState>("catalog-sync:x1"));

        _auth = "0";
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service(store).GetCatalogAsync(Xtream, CancellationToken.None));
        Assert.Contains("catalog.failure UnauthorizedAccessException", File.ReadAllText(Path.Combine(_folder.Path, "logs", "diagnostic.log")));
    }

    [Fact]
    public async Task Episodes_come_in_season_order_and_details_are_read()
    {
        var service = Service(_folder.Store());
        var series = new MediaItem("Series:30", "Série Três", ContentKind.Series, "Drama", "30", ArtworkUrl: "https://art.example/c.jpg");
        var episodes = await service.GetEpisodesAsync(Xtream, series, CancellationToken.None);
        Assert.Equal(["Episode:301", "Episode:302"], episodes.Select(x => x.Id));
        Assert.Equal(("Temporada 1", 1, 1, "mkv", "Series:30", "https://art.example/c.jpg"), (episodes[0].Group, episodes[0].SeasonNumber, episodes[0].EpisodeNumber, episodes[0].Extension, episodes[0].ParentId, episodes[0].ArtworkUrl));
        Assert.Equal(2, episodes[1].SeasonNumber);

        var details = await service.GetDetailsAsync(Xtream, new MediaItem("Movie:20", "Filme Dois", ContentKind.Movie, "Ação", "20"), CancellationToken.None);
        Assert.Equal(new MediaDetails("Resumo longo", "2019", "01:40:00", "7.5", "Ação", "", "77"), details);
        Assert.Equal("2020", (await service.GetDetailsAsync(Xtream, series, CancellationToken.None)).Year);
    }

    [Fact]
    public void Playback_candidates_follow_the_format_for_live_and_the_extension_for_titles()
    {
        var service = Service(_folder.Store());
        var live = new MediaItem("Live:10", "Canal", ContentKind.Live, "", "10");
        Assert.Equal([_server.Root + "live/ana/s3nha/10.ts", _server.Root + "live/ana/s3nha/10.m3u8"], service.GetPlaybackCandidates(Xtream, live, StreamFormat.Automatic).Select(x => x.AbsoluteUri));
        Assert.Equal(_server.Root + "live/ana/s3nha/10.m3u8", service.GetPlaybackCandidates(Xtream, live, StreamFormat.Hls)[0].AbsoluteUri);
        Assert.Equal(_server.Root + "movie/ana/s3nha/20.mkv", Assert.Single(service.GetPlaybackCandidates(Xtream, new MediaItem("Movie:20", "F", ContentKind.Movie, "", "20", Extension: "mkv"), StreamFormat.Hls)).AbsoluteUri);
        Assert.Equal(_server.Root + "series/ana/s3nha/301.mp4", Assert.Single(service.GetPlaybackCandidates(Xtream, new MediaItem("Episode:301", "E", ContentKind.Episode, "", "301"), StreamFormat.MpegTs)).AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => service.GetPlaybackCandidates(Xtream, new MediaItem("Series:30", "S", ContentKind.Series, "", "30"), StreamFormat.Automatic));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_xtream_guide_is_read_plain_or_gzip(bool gzip)
    {
        _gzip = gzip;
        var entry = Assert.Single(await Service(_folder.Store()).GetEpgAsync(Xtream, CancellationToken.None));
        Assert.Equal(("um.br", "Jornal", new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero)), (entry.ChannelId, entry.Title, entry.Start));
        Assert.Contains(_server.Requests, x => x.StartsWith("/xmltv.php?username=ana&password=s3nha"));
    }

    [Fact]
    public async Task The_short_guide_decodes_base64_and_skips_invalid_times()
    {
        var entries = await Service(_folder.Store()).GetChannelEpgAsync(Xtream, new MediaItem("Live:10", "Canal Um", ContentKind.Live, "", "10", "um.br"), CancellationToken.None);
        var entry = Assert.Single(entries);
        Assert.Equal(("um.br", "Jornal da Manhã", "Notícias", DateTimeOffset.FromUnixTimeSeconds(1700000000)), (entry.ChannelId, entry.Title, entry.Description, entry.Start));
    }

    [Fact]
    public async Task A_playlist_file_gives_channels_movies_and_episodes_with_relative_addresses_and_remembers_its_guide()
    {
        var list = Path.Combine(_folder.Path, "lista.m3u");
        File.WriteAllText(list, "#EXTM3U url-tvg=\"guia.xml\"\n" +
            "#EXTINF:-1 tvg-id=\"um.br\" tvg-logo=\"logos/um.png\" group-title=\"Abertos\",Canal Um\nvideos/um.ts\n" +
            "#EXTINF:-1 group-title=\"Filmes Ação\",Filme Dois\nhttps://cdn.example/f2.mkv\n" +
            "#EXTINF:-1 group-title=\"Séries Drama\",Série S01E01\nhttps://cdn.example/s1e1.mp4\n");
        File.WriteAllText(Path.Combine(_folder.Path, "guia.xml"), Guide);
        var store = _folder.Store();
        var profile = new AccessProfile("p1", "Lista", SourceKind.Playlist, list, "", "", null);
        var service = Service(store);

        var items = await service.GetCatalogAsync(profile, CancellationToken.None);
        Assert.Equal([ContentKind.Live, ContentKind.Movie, ContentKind.Episode], items.Select(x => x.Kind));
        var folderUri = new Uri(Path.GetFullPath(_folder.Path) + "/");
        Assert.Equal(new Uri(folderUri, "videos/um.ts").AbsoluteUri, items[0].Url);
        Assert.Equal(new Uri(folderUri, "logos/um.png").AbsoluteUri, items[0].ArtworkUrl);
        Assert.Equal(items[0].Url, Assert.Single(service.GetPlaybackCandidates(profile, items[0], StreamFormat.Hls)).AbsoluteUri);
        Assert.Equal("Jornal", Assert.Single(await service.GetEpgAsync(profile, CancellationToken.None)).Title);
    }

    [Fact]
    public void A_get_php_playlist_address_leads_to_its_xmltv_guide()
    {
        Assert.Equal("http://tv.example:8080/base/xmltv.php?username=ana&password=s3nha", ContentService.DerivePlaylistEpg("http://tv.example:8080/base/get.php?type=m3u_plus&username=ana&password=s3nha#x"));
        Assert.Null(ContentService.DerivePlaylistEpg("http://tv.example/lista.m3u?username=ana&password=s3nha"));
        Assert.Null(ContentService.DerivePlaylistEpg("http://tv.example/get.php?username=ana"));
    }

    [Fact]
    public async Task An_hls_manifest_address_becomes_one_live_item()
    {
        using var hls = new TestServer(_ => TestServer.Text("#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXTINF:6,\nseg1.ts\n"));
        var profile = new AccessProfile("h1", "Canal HLS", SourceKind.Playlist, hls.Root + "canal.m3u8", "", "", null);
        var item = Assert.Single(await Service(_folder.Store()).GetCatalogAsync(profile, CancellationToken.None));
        Assert.Equal((ContentKind.Live, "Canal HLS", hls.Root + "canal.m3u8"), (item.Kind, item.Name, item.Url));
    }

    public void Dispose() { _server.Dispose(); _http.Dispose(); _folder.Dispose(); }

    private sealed class SyncProgress(List<CatalogLoadProgress> reports) : IProgress<CatalogLoadProgress>
    {
        public void Report(CatalogLoadProgress value) => reports.Add(value);
    }
}
