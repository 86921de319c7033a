/*
 * Immutable records that describe access profiles, media items, guide entries, watch state and
 * player settings. MediaItem also derives display text and playback progress from its own values.
 * Those derived members, along with WatchedMs and TotalMs, are marked JsonIgnore, so
 * System.Text.Json neither writes nor reads them. KindLabel carries no such mark and is
 * serialized.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornelix.Core;

public sealed record MediaDetails(string Synopsis = "", string Year = "", string Duration = "", string Rating = "", string Genre = "", string ImdbId = "", string TmdbId = "");
public sealed record AccessProfile(string Id, string Name, SourceKind Kind, string Address, string Username, string Password, string? EpgUrl)
{
    /// <summary>
    /// Returns only Name, so Password and the other fields stay out of any string conversion of a
    /// profile.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record MediaItem(
    string Id,
    string Name,
    ContentKind Kind,
    string Group,
    string Url,
    string EpgId = "",
    string Extension = "mp4",
    string ParentId = "",
    string ArtworkUrl = "",
    string BackdropUrl = "",
    string Summary = "")
{
    public int SeasonNumber { get; init; }
    public int EpisodeNumber { get; init; }
    public string ImdbId { get; init; } = "";
    public string TmdbId { get; init; } = "";

    [JsonIgnore]
    public bool HasBackdrop => !string.IsNullOrWhiteSpace(BackdropUrl);

    [JsonIgnore]
    public string PreviewArtworkUrl => HasBackdrop ? BackdropUrl : ArtworkUrl;

    [JsonIgnore]
    public string ResumeLabel => HasProgress && TotalMs > WatchedMs
        ? $"{KindLabel} · {Math.Ceiling((TotalMs - WatchedMs) / 60000.0)} min restantes"
        : KindLabel;

    [JsonIgnore]
    public string EpisodeLabel => $"{Group} · {Name}";

    /// <summary>
    /// Any kind not listed gives an empty label.
    /// </summary>
    public string KindLabel => Kind switch
    {
        ContentKind.Live => "TV ao vivo",
        ContentKind.Movie => "Filme",
        ContentKind.Series => "Série",
        ContentKind.Episode => "Episódio",
        _ => ""
    };
    /// <summary>
    /// WatchedMs and TotalMs are init-only and not deserialized, so they hold 0 unless set when the
    /// record is built.
    /// </summary>
    [JsonIgnore]
    public long WatchedMs { get; init; }

    [JsonIgnore]
    public long TotalMs { get; init; }

    [JsonIgnore]
    public double ProgressPercent => TotalMs <= 0 ? 0 : Math.Clamp(WatchedMs * 100.0 / TotalMs, 0, 100);

    [JsonIgnore]
    public bool HasProgress => Kind is ContentKind.Movie or ContentKind.Episode && WatchedMs > 0 && TotalMs > 0;
}

public sealed record EpgEntry(string ChannelId, string Title, DateTimeOffset Start, DateTimeOffset End, string Description, string[]? ChannelNames = null);
public sealed record WatchState(string ProfileId, string ItemId, bool Favorite, long PositionMs, long DurationMs, DateTimeOffset LastPlayed);
public sealed record PlayerSettings(StreamFormat Format = StreamFormat.Automatic, int CacheMs = 1500, int Volume = 80, int RetryCount = 3);
