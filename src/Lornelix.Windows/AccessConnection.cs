using System.IO;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

/// <summary>Teste de conexão de um acesso e a linha que descreve sua fonte, sem usuário, senha ou consulta.</summary>
internal static class AccessConnection
{
    internal static async Task<string?> TestAsync(AccessProfile profile, CancellationToken ct)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaDex");
        using var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(30) };
        var service = new ContentService(http, new Storage(folder, new DpapiProtector()), new SafeLog(Path.Combine(folder, "logs")));
        var items = await service.GetCatalogAsync(profile, ct, null!, persist: false);
        // Counts only the Live, Movie and Series kinds; items of any other kind are left out of
        // the line.
        return $"Conexão confirmada: {items.Count(x => x.Kind == ContentKind.Live)} canais · {items.Count(x => x.Kind == ContentKind.Movie)} filmes · {items.Count(x => x.Kind == ContentKind.Series)} séries.";
    }

    internal static string SourceLabel(AccessProfile profile)
    {
        // For a URL only the host is shown, so user, password, path and query never appear. For a
        // file path or file URI only the file name is shown, with any text after '?' dropped.
        string place = Uri.TryCreate(profile.Address, UriKind.Absolute, out var address) && !address.IsFile
            ? address.Host
            : Path.GetFileName(profile.Address.Split('?')[0]);
        return (profile.Kind == SourceKind.Xtream ? "Xtream · " : "Lista M3U · ") + place;
    }
}
