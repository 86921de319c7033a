/*
 * Checks Storage, PersonalBackupService, SafeLog and ArtworkService against files in a fresh
 * TempFolder per test class instance. It uses TestProtector, so secrets are written encoded but
 * can still be recovered. The tests cover cache expiry and bypass, persistence read back through a
 * second Storage on the same folder, and removal of one access together with its history and
 * cache. They also cover backups restored into another folder, log lines that leave out messages,
 * and artwork fetched over HTTP once and then from cache. Several checks search the written files,
 * the backup JSON or the log for the profile's password or host, which must not appear.
 */
using System.Net;
using System.Text.Json;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// This profile's password and host are the strings later searched for on disk, in the backup
    /// JSON and in the log.
    /// </summary>
    private static readonly AccessProfile Profile = new("p1", "Casa", SourceKind.Xtream, "http://tv.example/", "ana", "s3nha-secreta", null);

    [Fact]
    public void Cache_expires_unless_bypassed_and_round_trips_as_another_collection()
    {
        var store = _folder.Store();
        // SeasonNumber is set outside the constructor, so the equality check below also shows that
        // init-only values survive the cache.
        IReadOnlyList<MediaItem> items = [new MediaItem("Live:1", "Canal", ContentKind.Live, "Abertos", "1") { SeasonNumber = 2 }];
        store.Cache("p1:catalog", items, TimeSpan.FromHours(1));
        // A negative lifetime stores an entry that is already expired.
        store.Cache("p1:old", "valor", TimeSpan.FromSeconds(-1));
        // Written as a read-only list and read back as a List, so a cached value is not tied to
        // the type it was written with.
        Assert.Equal(items, store.Cached<List<MediaItem>>("p1:catalog"));
        Assert.Null(store.Cached<string>("p1:old"));
        // Bypass returns an expired value instead of null, while a missing key stays null even
        // with bypass.
        Assert.Equal("valor", store.Cached<string>("p1:old", bypass: true));
        Assert.Null(store.Cached<string>("p1:missing", true));
    }

    [Fact]
    public void Data_persists_across_instances_and_the_password_is_not_on_disk_in_clear()
    {
        var first = _folder.Store();
        first.SaveProfile(Profile);
        // Saving a profile with the same Id replaces it, so Profiles below holds one entry with
        // the new name.
        first.SaveProfile(Profile with { Name = "Casa nova" });
        first.SavePreference("epg:p1", new EpgPreferences(Countries: "PT"));
        first.SaveSettings(new PlayerSettings(StreamFormat.Hls, 2000, 40, 2));
        first.SaveWatch(new WatchState("p1", "Movie:1", false, 1000, 9000, DateTimeOffset.UnixEpoch));
        // A second watch for the same profile and item replaces the first, leaving one record at
        // position 2000.
        first.SaveWatch(new WatchState("p1", "Movie:1", true, 2000, 9000, DateTimeOffset.UnixEpoch));

        // A new Storage on the same folder can only see what was written to disk.
        var second = _folder.Store();
        Assert.Equal([Profile with { Name = "Casa nova" }], second.Profiles());
        Assert.Equal("PT", second.Preference<EpgPreferences>("epg:p1")!.Countries);
        // An unsaved preference yields the type's default, false for bool.
        Assert.False(second.Preference<bool>("ui:reduce-motion"));
        Assert.Equal(new PlayerSettings(StreamFormat.Hls, 2000, 40, 2), second.Settings());
        Assert.Equal(2000, Assert.Single(second.Watches("p1")).PositionMs);
        Assert.Empty(second.Watches("p2"));
        // A folder with nothing saved gives default PlayerSettings.
        Assert.Equal(new PlayerSettings(), new Storage(Path.Combine(_folder.Path, "vazio"), new TestProtector()).Settings());
        // Every file under the folder, logs included, is read as text and must not hold the
        // password in clear.
        foreach (var file in Directory.GetFiles(_folder.Path, "*", SearchOption.AllDirectories))
            Assert.DoesNotContain("s3nha-secreta", File.ReadAllText(file));
    }

    [Fact]
    public void Clearing_the_cache_keeps_the_rest_and_deleting_an_access_takes_its_history_and_cache()
    {
        var store = _folder.Store();
        store.SaveProfile(Profile);
        store.SaveProfile(Profile with { Id = "p2" });
        store.SavePreference("ui:reduce-motion", true);
        store.SaveWatch(new WatchState("p1", "Movie:1", true, 0, 0, DateTimeOffset.UnixEpoch));
        store.SaveWatch(new WatchState("p2", "Movie:1", true, 0, 0, DateTimeOffset.UnixEpoch));
        store.Cache("p1:catalog", "um", TimeSpan.FromDays(1));
        store.Cache("p2:catalog", "dois", TimeSpan.FromDays(1));

        // Deleting p1 must drop its watches and its p1: cache entries, even for bypass reads,
        // while everything under p2 survives.
        store.DeleteProfile("p1");
        Assert.Equal(["p2"], store.Profiles().Select(x => x.Id));
        Assert.Empty(store.Watches("p1"));
        Assert.Null(store.Cached<string>("p1:catalog", true));
        Assert.Equal("dois", store.Cached<string>("p2:catalog"));

        // Clearing the cache empties it even for bypass reads, but profiles, watches and
        // preferences stay.
        store.ClearCache();
        Assert.Null(store.Cached<string>("p2:catalog", true));
        Assert.Single(store.Profiles());
        Assert.Single(store.Watches("p2"));
        Assert.True(store.Preference<bool>("ui:reduce-motion"));
    }

    [Fact]
    public void A_backup_carries_settings_and_history_to_the_same_access_in_another_folder()
    {
        var source = _folder.Store();
        source.SaveProfile(Profile);
        source.SaveSettings(new PlayerSettings(StreamFormat.MpegTs, 3000, 55, 1));
        source.SavePreference("ui:reduce-motion", true);
        source.SaveWatch(new WatchState("p1", "Movie:1", true, 5000, 9000, DateTimeOffset.UnixEpoch.AddDays(2)));
        // The exported object is serialized as is, and neither the password nor the host may
        // appear in the JSON.
        var json = JsonSerializer.Serialize(PersonalBackupService.Export(source));
        Assert.DoesNotContain("s3nha", json);
        Assert.DoesNotContain("tv.example", json);

        var target = new Storage(Path.Combine(_folder.Path, "outro"), new TestProtector());
        // The target access has a different Id and password, yet the import is expected to apply
        // the history to it, so the saved watch moves from p1 to local.
        target.SaveProfile(Profile with { Id = "local", Password = "outra" });
        target.SaveWatch(new WatchState("local", "Movie:1", false, 100, 9000, DateTimeOffset.UnixEpoch.AddDays(1)));
        // The backup's watch, dated one day after the local one, replaces it, as the next
        // assertion shows.
        Assert.Equal(1, PersonalBackupService.Import(target, PersonalBackupService.Read(json)));
        Assert.Equal(new WatchState("local", "Movie:1", true, 5000, 9000, DateTimeOffset.UnixEpoch.AddDays(2)), Assert.Single(target.Watches("local")));
        Assert.Equal(new PlayerSettings(StreamFormat.MpegTs, 3000, 55, 1), target.Settings());
        Assert.True(target.Preference<bool>("ui:reduce-motion"));

        // Read rejects both a schema other than 1 and a volume of 500 with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PersonalBackupService.Read(json.Replace("\"Schema\":1", "\"Schema\":2")));
        Assert.Throws<InvalidDataException>(() => PersonalBackupService.Read(json.Replace("\"Volume\":55", "\"Volume\":500")));
    }

    [Fact]
    public void The_log_keeps_the_event_and_type_without_message_or_address()
    {
        // The exception message carries an address with credentials, and only the event name and
        // type may reach the log.
        _folder.Log().Write("catalog.failure", new HttpRequestException("http://tv.example/player_api.php?username=ana&password=s3nha"));
        var line = Assert.Single(File.ReadAllLines(Path.Combine(_folder.Path, "logs", "diagnostic.log")));
        Assert.EndsWith(" catalog.failure HttpRequestException", line);
        Assert.DoesNotContain("tv.example", line);
    }

    [Fact]
    public async Task Artwork_is_downloaded_once_then_served_from_the_cache()
    {
        var calls = 0;
        // Every request except grande.png returns bytes ending in the running call count, so a
        // repeated 1 shows the second read came from cache; grande.png returns 4,000,001 bytes.
        using var server = new TestServer(request => request.Url!.AbsolutePath == "/grande.png" ? (200, new byte[4_000_001]) : (200, [1, 2, 3, (byte)Interlocked.Increment(ref calls)]));
        using var http = new HttpClient();
        var service = new ArtworkService(http, _folder.Store());
        Assert.Equal([1, 2, 3, 1], await service.GetAsync("p1", server.Root + "capa.png", CancellationToken.None));
        Assert.Equal([1, 2, 3, 1], await service.GetAsync("p1", server.Root + "capa.png", CancellationToken.None));
        Assert.Equal(1, calls);
        // The oversized image gives null.
        Assert.Null(await service.GetAsync("p1", server.Root + "grande.png", CancellationToken.None));
        var local = Path.Combine(_folder.Path, "logo.png");
        File.WriteAllBytes(local, [9, 9]);
        // A file URI is read from disk without going through the server.
        Assert.Equal([9, 9], await service.GetAsync("p1", new Uri(local).AbsoluteUri, CancellationToken.None));
    }

    public void Dispose() => _folder.Dispose();
}
