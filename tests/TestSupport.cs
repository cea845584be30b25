/*
 * Test helpers: a loopback HTTP server whose routes tests set and whose hits they count, and a
 * fresh temporary folder for each test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// <summary>A real HTTP server on 127.0.0.1 for the tests: each route maps a path to a reply.</summary>
public sealed class LoopbackServer : IDisposable
{
    public sealed record Reply(int Status, byte[] Body, string? Location = null);

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Concurrent because tests change routes while the server loop reads them.
    /// </summary>
    public ConcurrentDictionary<string, Func<HttpListenerRequest, Reply>> Routes { get; } = new();
    public ConcurrentQueue<string> Hits { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is then stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop runs in the background for the server's whole life.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Replaces any earlier route for the same path.
    /// </summary>
    public void Serve(string path, byte[] body) => Routes[path] = _ => new Reply(200, body);

    public int HitCount(string path) => Hits.Count(h => h == path);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string path = ctx.Request.Url!.AbsolutePath;
            // Every request is recorded, including those that get a 404.
            Hits.Enqueue(path);
            var reply = Routes.TryGetValue(path, out var route) ? route(ctx.Request) : new Reply(404, []);
            ctx.Response.StatusCode = reply.Status;
            if (reply.Location != null) ctx.Response.Headers["Location"] = reply.Location;
            ctx.Response.ContentLength64 = reply.Body.Length;
            // Write errors are swallowed, so a client that hung up does not stop the loop.
            try { await ctx.Response.OutputStream.WriteAsync(reply.Body); ctx.Response.Close(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A fresh folder under the system temp folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder with the prefix lx_.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lx_").FullName;
    public string File(string rel) => System.IO.Path.Combine(Path, rel);
    /// <summary>
    /// Cleanup failures are ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
