using System.Security.Cryptography;
using System.Text;

namespace Lornelix.Infrastructure;

/// <summary>Artwork bytes per access, cached under profile + ":art:" + SHA-256 of the address.</summary>
public sealed class ArtworkService(HttpClient http, Storage store)
{
    private const int MaxBytes = 4_000_000;

    public async Task<byte[]?> GetAsync(string profileId, string address, CancellationToken ct)
    {
        var key = profileId + ":art:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address)));
        // An empty cached array is treated as a miss and fetched again.
        if (store.Cached<byte[]>(key) is { Length: > 0 } cached) return cached;
        byte[] bytes;
        if (Uri.TryCreate(address, UriKind.Absolute, out var local) && local.IsFile)
        {
            // A missing local file or one above 4,000,000 bytes yields null and is not cached.
            if (!File.Exists(local.LocalPath) || new FileInfo(local.LocalPath).Length > MaxBytes) return null;
            bytes = await File.ReadAllBytesAsync(local.LocalPath, ct);
        }
        else
        {
            using var response = await http.GetAsync(SourceValidation.Http(address), HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // The declared length is only a first check. The loop below counts real bytes, since
            // the header may be absent or wrong.
            if (response.Content.Headers.ContentLength > MaxBytes) return null;
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                if (buffer.Length + read > MaxBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            bytes = buffer.ToArray();
        }
        // Empty bodies are returned but never cached. Others are cached for 30 days under the
        // per-profile key.
        if (bytes.Length > 0) store.Cache(key, bytes, TimeSpan.FromDays(30));
        return bytes;
    }
}
