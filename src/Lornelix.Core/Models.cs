using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornelix.Core;

public sealed record MediaDetails(string Synopsis = "", string Year = "", string Duration = "", string Rating = "", string Genre = "", string ImdbId = "", string TmdbId = "");
public sealed record AccessProfile(string Id, string Name, SourceKind Kind, string Address, string Username, string Password, string? EpgUrl)
{
    public override string ToString() => Name;
}
