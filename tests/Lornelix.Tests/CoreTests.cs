using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

public sealed class CoreTests
{
    [Fact]
    public void Playlist_parser_reads_attributes_titles_and_kinds_and_skips_what_it_cannot_play()
    {
        var items = PlaylistParser.Parse("\uFEFF#EXTM3U x-tvg-url=\"https://guia.example/a.xml,https://guia.example/b.xml\"\n" +
            "#EXTINF:-1 tvg-id=\"um.br\" group-title=\"Abertos, HD\",Canal, Um\nhttp://tv.example/um.ts\n" +
            "#EXTINF:-1,Sem grupo\nrtmp://tv.example/x\n" +
            "http://tv.example/filme.mkv\n" +
            "#EXTINF:-1,Repetido\nhttp://tv.example/um.ts\n" +
            "#EXTINF:-1,Relativo\nrel/dois.m3u8\n");
        Assert.Equal(["Canal, Um", "filme.mkv"], items.Select(x => x.Name));
        Assert.Equal(("um.br", "Abertos, HD", ContentKind.Live), (items[0].EpgId, items[0].Group, items[0].Kind));
        Assert.Equal(("Sem categoria", ContentKind.Movie), (items[1].Group, items[1].Kind));
        Assert.Equal("https://guia.example/a.xml", PlaylistParser.EpgAddress("#EXTM3U x-tvg-url=\"https://guia.example/a.xml,https://guia.example/b.xml\""));
        Assert.Null(PlaylistParser.EpgAddress("#EXTM3U"));
    }

    [Fact]
    public void Xmltv_dates_keep_their_zone_and_invalid_programmes_are_skipped()
    {
        Assert.True(XmlTvParser.TryDate("20260301203000 -0300", out var date));
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 23, 30, 0, TimeSpan.Zero), date.ToUniversalTime());
        Assert.True(XmlTvParser.TryDate("20260301203000", out var plain));
        Assert.Equal(TimeSpan.Zero, plain.Offset);
        Assert.False(XmlTvParser.TryDate("20260301203000 +1430", out _));
        Assert.False(XmlTvParser.TryDate("2026-03-01", out _));

        var entries = XmlTvParser.Parse("<?xml version=\"1.0\" encoding=\"utf-8\" ?><!DOCTYPE tv SYSTEM \"xmltv.dtd\"><tv><channel id=\"a\"><display-name>Canal A</display-name><display-name>A HD</display-name></channel>" +
            "<programme channel=\"a\" start=\"20260301200000 +0000\" stop=\"20260301210000 +0000\"><title>Um</title><desc>Texto</desc></programme>" +
            "<programme channel=\"a\" start=\"20260301210000 +0000\" stop=\"20260301200000 +0000\"><title>Invertido</title></programme>" +
            "<programme channel=\"b\" start=\"20260301200000\" stop=\"20260301203000\"/></tv>");
        Assert.Equal(["Um", "Sem título"], entries.Select(x => x.Title));
        Assert.Equal(["Canal A", "A HD"], entries[0].ChannelNames);
        Assert.Throws<System.Xml.XmlException>(() => XmlTvParser.Parse("<!DOCTYPE tv [<!ENTITY x \"y\">]><tv>&x;</tv>"));
    }

    [Fact]
    public void Epg_matcher_prefers_the_id_then_a_single_named_channel()
    {
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        EpgEntry Entry(string channel, string title, int hour, params string[] names) => new(channel, title, now.AddHours(hour), now.AddHours(hour + 1), "", names);
        EpgEntry[] entries = [Entry("um", "Passado", -2, "Canal Um"), Entry("um", "Depois", 1, "Canal Um"), Entry("um", "Agora", 0, "Canal Um"), Entry("dois", "Outro", 0, "Canal Dois"), Entry("tres", "Dup", 0, "Canal Dois")];
        Assert.Equal(["Agora", "Depois"], EpgMatcher.Upcoming(entries, new MediaItem("x", "Qualquer", ContentKind.Live, "", "", " UM "), now).Select(x => x.Title));
        Assert.Equal(["Agora", "Depois"], EpgMatcher.Upcoming(entries, new MediaItem("x", "canal um", ContentKind.Live, "", ""), now).Select(x => x.Title));
        Assert.Empty(EpgMatcher.Upcoming(entries, new MediaItem("x", "Canal Dois", ContentKind.Live, "", ""), now));
    }

    private sealed class ScriptedPlayer(Func<Uri, bool> plays) : IPlayer
    {
        public List<(Uri Address, long Resume, int Cache)> Tries { get; } = [];
        public Task<bool> TryPlayAsync(Uri address, long resumeMs, int cacheMs, CancellationToken ct) { Tries.Add((address, resumeMs, cacheMs)); return Task.FromResult(plays(address)); }
        public long PositionMs => 0;
        public long DurationMs => 0;
        public int Volume { get; set; }
        public void Pause() { }
        public void Stop() { }
        public void Seek(long positionMs) { }
        public void Dispose() { }
    }

    [Fact]
    public async Task Playback_tries_each_candidate_retries_and_gives_up_with_null()
    {
        Uri[] candidates = [new("http://tv.example/a.ts"), new("http://tv.example/a.m3u8")];
        var player = new ScriptedPlayer(x => x.AbsolutePath.EndsWith(".m3u8"));
        Assert.Equal(candidates[1], await new PlaybackCoordinator(player).PlayAsync(candidates, 5000, new PlayerSettings(CacheMs: 50), CancellationToken.None));
        Assert.Equal([(candidates[0], 5000L, 200), (candidates[1], 5000L, 200)], player.Tries);

        var never = new ScriptedPlayer(_ => false);
        Assert.Null(await new PlaybackCoordinator(never).PlayAsync(candidates, 0, new PlayerSettings(RetryCount: 1), CancellationToken.None));
        Assert.Equal(4, never.Tries.Count);

        using var stopped = new CancellationTokenSource();
        var tries = 0;
        var last = new ScriptedPlayer(_ => { if (++tries == 6) stopped.Cancel(); return false; });
        Assert.Null(await new PlaybackCoordinator(last).PlayAsync([candidates[0]], 0, new PlayerSettings(RetryCount: 10), stopped.Token));
        Assert.Equal(6, tries);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new PlaybackCoordinator(never).PlayAsync(candidates, 0, new PlayerSettings(), cancelled.Token));
    }

    [Fact]
    public void Subtitle_identity_cleans_titles_and_reads_episode_markers()
    {
        var movie = SubtitleIdentity.Create(new MediaItem("m", "[DUB] Filme Bom (2019) [HD]", ContentKind.Movie, "", "") { ImdbId = "tt1234567" });
        Assert.Equal(new SubtitleRequest("Filme Bom", "2019", false, 0, 0, "tt1234567", ""), movie);
        Assert.Equal(new SubtitleRequest("Série Boa", "", true, 2, 5), SubtitleIdentity.Create(new MediaItem("e", "Série Boa S02E05", ContentKind.Episode, "", "")));
        var parent = new MediaItem("s", "Série Boa (2020)", ContentKind.Series, "", "") { TmdbId = "99" };
        Assert.Equal(new SubtitleRequest("Série Boa", "2020", true, 1, 3, "", "99"), SubtitleIdentity.Create(new MediaItem("e", "Capítulo", ContentKind.Episode, "", "") { SeasonNumber = 1, EpisodeNumber = 3 }, parent));
        Assert.Null(SubtitleIdentity.Create(new MediaItem("e", "Sem marcador", ContentKind.Episode, "", "")));
        Assert.Null(SubtitleIdentity.Create(new MediaItem("l", "Canal", ContentKind.Live, "", "")));
        Assert.True(SubtitleIdentity.Portuguese("pt-BR"));
        Assert.False(SubtitleIdentity.Portuguese("en"));
        Assert.True(SubtitleIdentity.LooksLikeSrt("1\n00:00:01,000 --> 00:00:02,000\nOlá"));
        Assert.False(SubtitleIdentity.LooksLikeSrt("<html>00:00:01,000 --> 00:00:02,000</html>"));
    }

    [Fact]
    public void Catalog_sync_is_due_after_a_day_and_after_its_retry_time()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.True(new CatalogSyncState().IsDue(now));
        Assert.False(new CatalogSyncState(now.AddHours(-23)).IsDue(now));
        Assert.True(new CatalogSyncState(now.AddDays(-1)).IsDue(now));
        Assert.False(new CatalogSyncState(null, now.AddMinutes(5)).IsDue(now));
        Assert.True(new CatalogSyncState(now.AddDays(-2), now).IsDue(now));
    }

    [Fact]
    public void Source_validation_accepts_http_servers_only_without_credentials_or_query()
    {
        Assert.Equal("http://tv.example:8080/base/", SourceValidation.Server("http://tv.example:8080/base").AbsoluteUri);
        Assert.Throws<ArgumentException>(() => SourceValidation.Http("ftp://tv.example/lista.m3u"));
        Assert.Throws<ArgumentException>(() => SourceValidation.Http("http://ana:senha@tv.example/"));
        Assert.Throws<ArgumentException>(() => SourceValidation.Http("tv.example"));
        Assert.Throws<ArgumentException>(() => SourceValidation.Server("http://tv.example/?username=ana"));
        Assert.Equal("https://tv.example/lista.m3u?x=1", SourceValidation.Http("https://tv.example/lista.m3u?x=1").AbsoluteUri);
    }
}
