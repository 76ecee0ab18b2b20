/*
 * Runs a minimal loopback web app that answers token and server-address lookups and accepts any
 * PUT or POST, parsing its JSON body and keeping it with the request path. Tests point the code
 * under test at Url and then poll WaitFor for a path. Request threads and the poller share
 * Received, so both take its lock.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LanvoTec.Tests;

/// <summary>
/// The routes of the LanvoTec client (027) and of the cloud log upload that 008 calls, on a loopback
/// port, keeping what they were sent.
/// </summary>
public sealed class FakeLanvoTecClient : IAsyncDisposable
{
    private readonly WebApplication _app;
    public List<(string Path, JsonNode Body)> Received { get; } = new();
    public string Url { get; }

    public FakeLanvoTecClient()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a port; Url reads the bound address once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapGet("/Token", () => "token-1");
        // Answers with the request's own host, so follow-up calls come back to this app.
        _app.MapGet("/config/ServerAddress/{protocol}", (HttpRequest r) => Results.Json($"http://{r.Host}/"));
        _app.MapMethods("/{**path}", new[] { "PUT", "POST" }, async (HttpRequest request) =>
        {
            // Bodies sent with Content-Encoding br are Brotli-decompressed before parsing.
            Stream body = request.Headers.ContentEncoding == "br" ? new BrotliStream(request.Body, CompressionMode.Decompress) : request.Body;
            var node = await JsonNode.ParseAsync(body);
            lock (Received) Received.Add((request.Path.Value, node));
            return Results.Ok();
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public async Task<JsonNode> WaitFor(string path)
    {
        // Polls up to 100 times, 100 ms apart, which is about ten seconds. It returns the first
        // body whose path matches exactly; when nothing matches, the default tuple has a null
        // Path.
        for (var i = 0; i < 100; i++)
        {
            lock (Received)
            {
                var hit = Received.FirstOrDefault(r => r.Path == path);
                if (hit.Path != null) return hit.Body;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException(path);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
