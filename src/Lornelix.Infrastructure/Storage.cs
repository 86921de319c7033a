using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>Private application data: JSON files under one folder, safe across threads and instances.</summary>
public sealed class Storage
{
    /// <summary>
    /// One static lock shared by every instance. Monitor locks are reentrant, so Update and
    /// DeleteProfile can call Read and Write while already holding it.
    /// </summary>
    private static readonly object Gate = new();
    private readonly ISecretProtector _protector;
    private sealed record Entry<T>(DateTimeOffset Expires, T Value);
    private sealed record SavedProfile(AccessProfile Profile, byte[] Secret);

    public Storage(string folder, ISecretProtector protector)
    {
        Folder = Path.GetFullPath(folder);
        _protector = protector;
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    /// <summary>Cached value; an expired entry reads as absent unless <paramref name="bypass"/> is set.</summary>
    public T? Cached<T>(string key, bool bypass = false)
    {
        var entry = Read<Entry<T>>(CachePath(key));
        // A missing file and an expired entry both give default. With bypass an expired value is
        // still returned.
        return entry is not null && (bypass || entry.Expires > DateTimeOffset.UtcNow) ? entry.Value : default;
    }

    public void Cache<T>(string key, T value, TimeSpan ttl) => Write(CachePath(key), new Entry<T>(DateTimeOffset.UtcNow + ttl, value));

    public T? Preference<T>(string key) =>
        Read<Dictionary<string, JsonElement>>(File("preferences.json")) is { } all && all.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;

    public void SavePreference<T>(string key, T value) => Update<Dictionary<string, JsonElement>>("preferences.json", all => all[key] = JsonSerializer.SerializeToElement(value));

    public PlayerSettings Settings() => Read<PlayerSettings>(File("settings.json")) ?? new PlayerSettings();

    public void SaveSettings(PlayerSettings settings) => Write(File("settings.json"), settings);

    /// <summary>Saved accesses, with their passwords restored through the protector.</summary>
    public List<AccessProfile> Profiles() =>
        (Read<List<SavedProfile>>(File("profiles.json")) ?? []).Select(x => x.Profile with { Password = x.Secret.Length == 0 ? "" : _protector.Unprotect(x.Secret) }).ToList();

    public void SaveProfile(AccessProfile profile) => Update<List<SavedProfile>>("profiles.json", all =>
    {
        // The password is blanked in the stored profile; only the protected bytes are kept, and
        // nothing is protected for an empty password.
        var saved = new SavedProfile(profile with { Password = "" }, profile.Password.Length == 0 ? [] : _protector.Protect(profile.Password));
        var index = all.FindIndex(x => x.Profile.Id == profile.Id);
        if (index >= 0) all[index] = saved; else all.Add(saved);
    });

    /// <summary>Removes the access, its watch history and its cache entries.</summary>
    public void DeleteProfile(string id)
    {
        // Holding the gate across all three steps means no other writer here sees the profile gone
        // but its watches or cache still present.
        lock (Gate)
        {
            Update<List<SavedProfile>>("profiles.json", all => all.RemoveAll(x => x.Profile.Id == id));
            Update<List<WatchState>>("watches.json", all => all.RemoveAll(x => x.ProfileId == id));
            // Owner(id + ":") gives the escaped id, the same folder CachePath uses for every key
            // of the form "id:…".
            var owned = Path.Combine(Folder, "cache", Owner(id + ":"));
            if (Directory.Exists(owned)) Directory.Delete(owned, true);
        }
    }

    public List<WatchState> Watches(string profileId) => (Read<List<WatchState>>(File("watches.json")) ?? []).Where(x => x.ProfileId == profileId).ToList();

    public void SaveWatch(WatchState watch) => Update<List<WatchState>>("watches.json", all =>
    {
        var index = all.FindIndex(x => x.ProfileId == watch.ProfileId && x.ItemId == watch.ItemId);
        if (index >= 0) all[index] = watch; else all.Add(watch);
    });

    /// <summary>Removes every cache entry; profiles, settings, preferences and watches stay.</summary>
    public void ClearCache()
    {
        lock (Gate)
        {
            var cache = Path.Combine(Folder, "cache");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
    }

    private string File(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Text before the first ':' is escaped for use as a folder name, so "abc:catalog" gives "abc".
    /// A key without ':' gives IndexOf -1, clamped to an empty owner, so its file lands directly in
    /// "cache".
    /// </summary>
    private static string Owner(string key) => Uri.EscapeDataString(key[..Math.Max(0, key.IndexOf(':'))]);

    /// <summary>
    /// The file name is the 64-character hex SHA-256 of the whole key, so any key text maps to a
    /// valid name.
    /// </summary>
    private string CachePath(string key) => Path.Combine(Folder, "cache", Owner(key), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".json");

    /// <summary>
    /// Read, change and write happen under one lock, so concurrent updates cannot lose each other's
    /// edits. A missing file starts from new T().
    /// </summary>
    private void Update<T>(string name, Action<T> change) where T : new()
    {
        lock (Gate)
        {
            var value = Read<T>(File(name)) ?? new T();
            change(value);
            Write(File(name), value);
        }
    }

    private static T? Read<T>(string path)
    {
        lock (Gate)
        {
            // A missing file reads as default; a file with invalid JSON throws from Deserialize.
            if (!System.IO.File.Exists(path)) return default;
            using var stream = System.IO.File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream);
        }
    }

    /// <summary>
    /// Serializes to ".tmp" and then replaces the target, so a reader never opens half-written
    /// JSON. A failure midway leaves the previous file intact.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            using (var stream = System.IO.File.Create(temporary)) JsonSerializer.Serialize(stream, value);
            System.IO.File.Move(temporary, path, true);
        }
    }
}
