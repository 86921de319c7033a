/*
 * Test helpers. TestServer runs an HttpListener on a free loopback port, hands each request to the
 * handler the test passes in and records its raw URL. TestProtector encodes text with a byte XOR
 * that it can reverse. TempFolder gives each instance a unique temp directory and builds Storage
 * and SafeLog on it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lornelix.Core;
using Lornelix.Infrastructure;

namespace Lornelix.Tests;

/// <summary>A small HTTP server on 127.0.0.1 answering through the test's own handler.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Requests { get; } = [];
    public string Root { get; }

    public TestServer(Func<HttpListenerRequest, (int Status, byte[] Body)> handler)
    {
        // Binding to port 0 lets the OS choose a free port, and the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                // The lock is needed because the test thread reads Requests while this loop adds
                // to it.
                lock (Requests) Requests.Add(context.Request.RawUrl ?? "");
                var (status, body) = handler(context.Request);
                context.Response.StatusCode = status;
                // Write failures are swallowed, so one failed response does not stop the loop.
                try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); } catch { }
            }
        });
    }

    public static (int, byte[]) Text(string text) => (200, Encoding.UTF8.GetBytes(text));

    public void Dispose() => _listener.Close();
}

/// <summary>Reversible test protector: not a real secret store.</summary>
public sealed class TestProtector : ISecretProtector
{
    /// <summary>
    /// XOR with one fixed byte is its own inverse, so Unprotect restores the text while the stored
    /// bytes differ from the plain UTF-8.
    /// </summary>
    public byte[] Protect(string plain) => Encoding.UTF8.GetBytes(plain).Select(x => (byte)(x ^ 0x5A)).ToArray();
    public string Unprotect(byte[] data) => Encoding.UTF8.GetString(data.Select(x => (byte)(x ^ 0x5A)).ToArray());
}

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lornelix-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public Storage Store() => new(Path, new TestProtector());
    public SafeLog Log() => new(System.IO.Path.Combine(Path, "logs"));
    /// <summary>
    /// An IOException while deleting is ignored, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
