/*
 * Tests UpdateService against a TestServer that returns the current _manifest at
 * /updates/stable.json and the 200,000-byte Installer at any other path. Release builds a manifest
 * whose https installer address, SHA-256 hash and size match Installer unless a test overrides
 * them. LoopbackTls turns those https requests back into http so the local server can answer them.
 * The tests check that only a newer version is offered and that a manifest with an http address or
 * a malformed hash throws. They also check that a download with a wrong hash or size throws and
 * leaves no file behind.
 */
using System.Security.Cryptography;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// The bytes 0 to 255 repeat up to 200,000 bytes, matching Release's default size.
    /// </summary>
    private static readonly byte[] Installer = [.. Enumerable.Range(0, 200_000).Select(x => (byte)x)];
    private readonly TempFolder _folder = new();
    private readonly TestServer _server;
    private readonly HttpClient _http = new(new LoopbackTls());
    /// <summary>
    /// The server handler reads this on every request, so each test sets it before calling
    /// CheckAsync.
    /// </summary>
    private string _manifest = "";

    public UpdateServiceTests() => _server = new TestServer(request => request.Url!.AbsolutePath == "/updates/stable.json" ? TestServer.Text(_manifest) : (200, Installer));

    /// <summary>The installer address must be https: the test reaches its own http server on 127.0.0.1 through it.</summary>
    private sealed class LoopbackTls() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the scheme changes; host, port and path stay the same, and automatic redirects
            // are turned off.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http" }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    private UpdateManifest Release(string version, long size = 200_000, string? hash = null) =>
        new(version, "stable", _server.Root.Replace("http:", "https:") + "setup.exe", hash ?? Convert.ToHexString(SHA256.HashData(Installer)), size, "Correções");

    /// <summary>
    /// Each access creates a new UpdateService that shares the same client and manifest address.
    /// </summary>
    private UpdateService Service => new(_http, _server.Root + "updates/stable.json");

    [Fact]
    public async Task A_newer_sound_manifest_is_offered_and_its_installer_verified()
    {
        _manifest = System.Text.Json.JsonSerializer.Serialize(Release("4.1.0"));
        var release = await Service.CheckAsync(new Version(4, 0, 0, 0), CancellationToken.None);
        Assert.Equal(Release("4.1.0"), release);
        var path = await Service.DownloadAsync(release!, new Version(4, 0, 0, 0), _folder.Path, CancellationToken.None);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData("4.0.0")]
    [InlineData("3.9.9")]
    public async Task The_same_or_an_older_version_gives_nothing(string version)
    {
        _manifest = System.Text.Json.JsonSerializer.Serialize(Release(version));
        Assert.Null(await Service.CheckAsync(new Version(4, 0, 0, 0), CancellationToken.None));
    }

    [Fact]
    public async Task An_unsound_manifest_throws()
    {
        // An http installer address and a hash that is not SHA-256 hex length both make CheckAsync
        // throw.
        _manifest = System.Text.Json.JsonSerializer.Serialize(Release("5.0.0") with { InstallerUrl = "http://tv.example/setup.exe" });
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.CheckAsync(new Version(4, 0), CancellationToken.None));
        _manifest = System.Text.Json.JsonSerializer.Serialize(Release("5.0.0", hash: "abc"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.CheckAsync(new Version(4, 0), CancellationToken.None));
    }

    [Fact]
    public async Task A_wrong_hash_or_an_oversized_body_is_rejected_and_no_file_left()
    {
        // A hash of 64 zeros cannot match Installer, and a declared size of 1000 is below the
        // 200,000 bytes served; both downloads must throw and leave the folder empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.DownloadAsync(Release("5.0.0", hash: new string('0', 64)), null, _folder.Path, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.DownloadAsync(Release("5.0.0", size: 1000), null, _folder.Path, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(_folder.Path));
    }

    public void Dispose() { _server.Dispose(); _http.Dispose(); _folder.Dispose(); }
}
