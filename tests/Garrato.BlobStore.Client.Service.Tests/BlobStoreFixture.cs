using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Garrato.BlobStore.Cli;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service;
using Spectre.Console;
using Xunit;

namespace Garrato.BlobStore.Client.Service.Tests;

/// <summary>
/// Starts the upstream stand-in as README does, a token source for LinkClientUrl, and 029 in-process
/// through Application.Run in console mode on a local chunk store.
/// </summary>
public sealed class BlobStoreFixture : IAsyncLifetime
{
    /// <summary>
    /// One temp root per fixture holds the upstream store, the local chunk store and the files
    /// tests write.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garrato-tests-" + Guid.NewGuid().ToString("N"));
    public Uri ServiceUri { get; private set; }
    public string LocalDatabase => Path.Combine(Root, "local", "ChunkStore.db");
    private Process _upstream;
    private HttpListener _tokens;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Root);
        var upstreamPort = TestRun.FreePort();
        var stub = TestRun.ProgramFolder("stubs/BlobStoreUpstream");
        var psi = new ProcessStartInfo("dotnet",
            [Path.Combine(stub, "BlobStoreUpstream.dll"), "--urls", $"http://localhost:{upstreamPort}", "--Store", Path.Combine(Root, "upstream/")])
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = stub };
        // Both output streams are redirected and read asynchronously, so the child's pipes keep
        // being drained.
        _upstream = Process.Start(psi)!;
        _upstream.BeginOutputReadLine();
        _upstream.BeginErrorReadLine();

        var tokenPort = TestRun.FreePort();
        _tokens = new HttpListener();
        _tokens.Prefixes.Add($"http://localhost:{tokenPort}/");
        _tokens.Start();
        // Whatever the path, each request gets the bytes "test-token"; the loop runs while the
        // listener is listening.
        _ = Task.Run(async () =>
        {
            while (_tokens.IsListening)
            {
                var context = await _tokens.GetContextAsync();
                await context.Response.OutputStream.WriteAsync("test-token"u8.ToArray());
                context.Response.Close();
            }
        });

        var port = TestRun.FreePort();
        ServiceUri = new Uri($"http://localhost:{port}");
        // Both settings reach the service through the process environment, so they are set before
        // Application.Run starts.
        Environment.SetEnvironmentVariable("Kestrel__Endpoints__Grpc__Url", ServiceUri.ToString());
        Environment.SetEnvironmentVariable("LinkClientUrl", $"http://localhost:{tokenPort}");
        _ = Task.Run(() => Application.Run(new ApplicationOptions
        {
            IsConsoleApplication = true,
            UpstreamBlobStore = new Uri($"http://localhost:{upstreamPort}"),
            ChunkStoreBasePath = Path.Combine(Root, "local/"),
        }));

        var utilities = ClientFactory.CreateUtilitiesClient(ServiceUri);
        // Polls every 500 ms; failures while i < 120 are swallowed, and the one at i == 120
        // propagates, so setup gives up after about 120 × 0.5 s = 60 s.
        for (var i = 0; ; i++)
        {
            try
            {
                await utilities.ListBlobs(1).ToListAsync();
                using var probe = new TcpClient();
                await probe.ConnectAsync("localhost", upstreamPort);
                return;
            }
            catch when (i < 120)
            {
                await Task.Delay(500);
            }
        }
    }

    public Task DisposeAsync()
    {
        _upstream.Kill();
        _tokens.Stop();
        return Task.CompletedTask;
    }

    /// <summary>Runs the Garrato CLI's own entry point against the service and returns what it printed.</summary>
    public string Cli(params string[] args)
    {
        var output = new StringWriter();
        // A width of 400 keeps long values such as ids on one line, so StoredId can cut them out
        // of the output.
        var console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(output), Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors });
        console.Profile.Width = 400;
        AnsiConsole.Console = console;
        // The entry point of an async Main blocks until the command has finished.
        var task = Task.Run(() => typeof(ClientFactory).Assembly.EntryPoint!.Invoke(null, [args.Append("--uri").Append(ServiceUri.ToString()).ToArray()]));
        // If the CLI takes longer than two minutes, the test fails instead of hanging.
        Assert.True(task.Wait(TimeSpan.FromMinutes(2)), "the CLI did not finish");
        return output.ToString();
    }

    public string WriteFile(string name, int length, Func<int, byte[]> content = null)
    {
        var path = Path.Combine(Root, "files", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // content receives the length and returns the bytes; without it the file gets that many
        // random bytes.
        File.WriteAllBytes(path, content?.Invoke(length) ?? RandomNumberGenerator(length));
        return path;
    }

    private static byte[] RandomNumberGenerator(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);

    /// <summary>
    /// Takes the 36 characters after the first "Blob store Id: " marker, the length of a hyphenated
    /// Guid; Split throws an index error if the marker is missing.
    /// </summary>
    public static Guid StoredId(string output) =>
        Guid.Parse(output.Split("Blob store Id: ")[1][..36]);

    /// <summary>The garbage-collection cycle that 002's maintenance client wraps, for one blob.</summary>
    public async Task DeleteBlob(Guid id)
    {
        // Marks the blob's top key as deleted a minute ago and deletes top keys due now, expecting
        // one of each. It then rebuilds reference counts from every remaining top key between the
        // set and the restore call, which must use the same -10 000. Finally it removes zero-count
        // chunks, at least one of them, and then unused files.
        var maintenance = ClientFactory.CreateMaintenanceClient(ServiceUri);
        Assert.Equal(1, await maintenance.SetTopKeyDeleteTimeAsync([id], null, DateTime.UtcNow.AddMinutes(-1)));
        Assert.Equal(1, await maintenance.DeleteTopKeysAsync(DateTime.UtcNow));
        await maintenance.SetNonMaintenanceChunksRefCountToAsync(-10_000);
        await foreach (var topKey in maintenance.GetAllTopKeyExternalKeysAsync())
            await maintenance.IncrementTopLevelChunksRefCountAsync(topKey);
        await maintenance.UpdateMaintenanceChunkRefCountBackToNormalAsync(-10_000);
        await maintenance.SetDeleteTimeOfZeroRefCountChunksAsync(DateTime.UtcNow.AddMinutes(-1));
        Assert.True(await maintenance.RemoveZeroRefCountChunksAsync() > 0);
        await maintenance.RemoveUnusedBlobFilesAsync();
    }
}

/// <summary>
/// Test classes in the "blob store" collection share one BlobStoreFixture, so one service instance
/// serves all of them.
/// </summary>
[CollectionDefinition("blob store")]
public sealed class BlobStoreCollection : ICollectionFixture<BlobStoreFixture>;
