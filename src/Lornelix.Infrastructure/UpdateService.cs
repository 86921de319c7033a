using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lornelix.Core;

namespace Lornelix.Infrastructure;

/// <summary>Reads the stable update manifest of the official site and downloads a verified installer.</summary>
public sealed class UpdateService(HttpClient http, string manifestAddress = "https://product-site.example/updates/stable.json")
{
    public async Task<UpdateManifest?> CheckAsync(Version? current, CancellationToken ct)
    {
        using var response = await http.GetAsync(SourceValidation.Http(manifestAddress), ct);
        response.EnsureSuccessStatusCode();
        var release = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(ct), JsonSerializerOptions.Web) ?? throw new InvalidDataException("Manifesto vazio.");
        // A null current version counts as older, so any valid release is offered.
        return IsNewer(Verified(release), current) ? release : null;
    }

    public async Task<string> DownloadAsync(UpdateManifest release, Version? current, string folder, CancellationToken ct)
    {
        // Re-validated here because the manifest passed in may not be the one CheckAsync returned.
        if (!IsNewer(Verified(release), current)) throw new InvalidDataException("A versão não é mais nova que a instalada.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Area41Connecta-" + Version.Parse(release.Version) + ".exe");
        try
        {
            using var response = await http.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false, so the per-chunk check below still
            // enforces the advertised size.
            if (response.Content.Headers.ContentLength > release.SizeBytes) throw new InvalidDataException("Instalador maior que o anunciado.");
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    // Throws before writing the chunk that would pass the advertised size, so the
                    // file never grows beyond SizeBytes.
                    if (file.Length + read > release.SizeBytes) throw new InvalidDataException("Instalador maior que o anunciado.");
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // The size must be exact and the SHA-256 must match; the hex comparison ignores case.
            await using (var check = File.OpenRead(path))
                if (check.Length != release.SizeBytes || !Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Integridade inválida.");
            return path;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial or rejected file before
            // rethrowing. Deleting a path that does not exist does not throw.
            File.Delete(path);
            throw;
        }
    }

    private static UpdateManifest Verified(UpdateManifest release)
    {
        // The version must parse, the installer URL must be absolute https, the hash must be
        // exactly 64 hex digits, and the size must be positive.
        if (!Version.TryParse(release.Version, out _) || !Uri.TryCreate(release.InstallerUrl, UriKind.Absolute, out var installer) || installer.Scheme != "https" ||
            !Regex.IsMatch(release.Sha256 ?? "", "^[0-9a-fA-F]{64}$") || release.SizeBytes <= 0)
            throw new InvalidDataException("Manifesto de atualização inválido.");
        return release;
    }

    private static bool IsNewer(UpdateManifest release, Version? current) =>
        current is null || Full(Version.Parse(release.Version)) > Full(current);

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
