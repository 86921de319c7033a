/*
 * Builds, validates and merges a versioned backup of settings, the reduce-motion preference and
 * per-profile watch records. Export tags each profile's watches with a SHA-256 fingerprint of
 * kind, address and username and blanks their profile ids. Import revalidates through Read, then
 * applies watches only to local profiles whose fingerprint matches, before overwriting settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>Portable preferences and compatible watch state.</summary>
public static class PersonalBackupService
{
    /// <summary>Stable non-reversible linkage without credentials.</summary>
    public static string Fingerprint(AccessProfile profile) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{profile.Kind}|{profile.Address}|{profile.Username}")));
    /// <summary>Exports settings and matched watch data.</summary>
    public static PersonalBackup Export(Storage store) => new(1, store.Settings(), store.Preference<bool>("ui:reduce-motion"), store.Profiles().Select(p => new BackupAccess(p.Name, Fingerprint(p), store.Watches(p.Id).Select(w => w with { ProfileId = "" }).ToArray())).ToArray());
    /// <summary>Deserializes and validates only declared fields.</summary>
    public static PersonalBackup Read(string json)
    {
        // The limit counts characters and is checked before any parsing work.
        if (json.Length > 5_000_000) throw new InvalidDataException("Backup muito grande.");
        var backup = JsonSerializer.Deserialize<PersonalBackup>(json) ?? throw new InvalidDataException("Backup vazio.");
        // Accepts at most 100 accesses of 50,000 watches each, item ids up to 512 characters,
        // CacheMs 200–10,000, volume 0–100 and retries 0–5.
        if (backup.Schema != 1 || backup.Accesses is null || backup.Accesses.Length > 100 || backup.Accesses.Any(x => x.Watches is null || x.Watches.Length > 50_000 || x.Watches.Any(w => w.ItemId.Length > 512 || w.PositionMs < 0 || w.DurationMs < 0)) || backup.Settings is null || backup.Settings.CacheMs is < 200 or > 10_000 || backup.Settings.Volume is < 0 or > 100 || backup.Settings.RetryCount is < 0 or > 5 || !Enum.IsDefined(backup.Settings.Format)) throw new InvalidDataException("Backup inválido.");
        return backup;
    }
    /// <summary>Merges matching watch data, keeping the more recently played entry, and restores settings.</summary>
    public static int Import(Storage store, PersonalBackup backup)
    {
        // Round-tripping through JSON makes an in-memory backup pass the same checks as one read
        // from text.
        backup = Read(JsonSerializer.Serialize(backup));
        var imported = 0;
        foreach (var profile in store.Profiles())
        {
            var source = backup.Accesses.FirstOrDefault(x => x.SourceFingerprint == Fingerprint(profile));
            if (source is null) continue;
            var local = store.Watches(profile.Id).ToDictionary(x => x.ItemId);
            foreach (var item in source.Watches)
            {
                var old = local.GetValueOrDefault(item.ItemId);
                // On a tie the local entry wins; a newer backup entry is given the local profile
                // id, since export blanked it.
                var next = old is not null && item.LastPlayed <= old.LastPlayed ? old : item with { ProfileId = profile.Id };
                // Favorite is ORed, so it survives even when the local entry is kept.
                store.SaveWatch(next with { Favorite = item.Favorite || old?.Favorite == true });
                // Counts every processed entry, including ones where the local copy was kept.
                imported++;
            }
        }
        store.SaveSettings(backup.Settings);
        store.SavePreference("ui:reduce-motion", backup.ReduceMotion);
        return imported;
    }
}
