using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BranoLin.Client;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BranoLin.Client.Tests;

[CollectionDefinition("identity provider")]
public class IdentityProviderCollection : ICollectionFixture<IdentityProviderFixture>;

/// <summary>
/// The cloud stand-in, 027 and the Ship API (013, on the ship database stand-in at SHIPDB_PORT) as
/// processes (README's start), with an installation stored, and 022 started in-process through its
/// own Program/Startup on real ports (HTTP/1.1 and h2c), with a fresh database, once its Worker has
/// registered the clients.
/// </summary>
public class IdentityProviderFixture : IAsyncLifetime
{
    private readonly List<Process> _processes = new();
    private WebApplicationFactory<Startup> _factory;

    public string CloudUrl { get; private set; }
    public string LinkClientUrl { get; private set; }
    public string Url { get; private set; }
    public string GrpcUrl { get; private set; }
    public string ShipApiUrl { get; private set; }
    public string ShipApiGrpcUrl { get; private set; }
    public string LinkTransferUrl { get; protected set; } = "http://localhost:" + TestRun.FreePort();
    public HttpClient Cloud { get; private set; }
    public HttpClient LinkClient { get; private set; }
    public IServiceProvider Services => _factory.Services;

    public async Task InitializeAsync()
    {
        Url = $"http://localhost:{TestRun.FreePort()}/";
        GrpcUrl = $"http://localhost:{TestRun.FreePort()}/";
        CloudUrl = $"http://localhost:{TestRun.FreePort()}/";
        StartProcess(Path.Combine("stubs", "Cloud"), "Cloud.dll", new() { ["Kestrel__Endpoints__Http__Url"] = CloudUrl });
        Cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        await WaitFor(async () => (await Cloud.GetAsync("stub/livelink/connections")).IsSuccessStatusCode);
        var identity = "ship-" + Guid.NewGuid().ToString("N")[..8];
        (await Cloud.PostAsJsonAsync("stub/installations", new { identity, password = "secret", name = "Ship One" })).EnsureSuccessStatusCode();

        LinkClientUrl = $"http://localhost:{TestRun.FreePort()}/";
        StartProcess("027_LanvoTecClientAPI", "LanvoTec.Client.API.dll", new()
        {
            ["Kestrel__Endpoints__Http__Url"] = LinkClientUrl,
            ["CloudBaseUrl"] = CloudUrl,
        }, "-c --database " + Path.Combine(Path.GetTempPath(), $"lanvotec-{Guid.NewGuid():N}.sqlite3"));
        LinkClient = new HttpClient { BaseAddress = new Uri(LinkClientUrl) };
        await WaitFor(async () => (await LinkClient.PutAsJsonAsync("InstallationInfo",
            new { identity, password = "secret", name = "Ship One", blobStorageLocation = "/data/blobs" })).IsSuccessStatusCode, 60);

        await StartShipApi();
        await StartLinkTransfer();

        File.Delete("BranoLin.sqlite3");
        _factory = new Factory(this);
        _factory.UseKestrel();
        _factory.StartServer();
        await WaitFor(async () =>
        {
            await using var scope = Services.CreateAsyncScope();
            var applications = scope.ServiceProvider.GetRequiredService<OpenIddict.Abstractions.IOpenIddictApplicationManager>();
            return await applications.FindByClientIdAsync("emailclient") != null;
        }, 60);
    }

    /// <summary>What Link Transfer (009) printed.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> LinkTransferOutput { get; } = new();

    /// <summary>Link Transfer (009) as README starts it, on a port of this run, in a folder of its own.</summary>
    private async Task StartLinkTransfer()
    {
        var folder = Directory.CreateTempSubdirectory("branolin-tests-link-transfer-").FullName;
        File.Copy(Path.Combine(TestRun.ProgramFolder("009_MidaTec"), "appsettings.json"), Path.Combine(folder, "appsettings.json"));
        StartProcess("009_MidaTec", "MidaTec.dll", new()
        {
            ["Kestrel__Endpoints__Http__Url"] = LinkTransferUrl,
            ["ShipClientUrl"] = LinkClientUrl.TrimEnd('/'),
        }, "--console", folder, LinkTransferOutput);
        using var http = new HttpClient { BaseAddress = new Uri(LinkTransferUrl) };
        await WaitFor(async () => (await http.GetAsync("api/transfertask/" + Guid.NewGuid())).StatusCode != 0, 60);
    }

    /// <summary>
    /// 013 reads only the appsettings.json of the folder it starts in: its own, with this run's
    /// ports, the ship database's port and the addresses of 027 and 022.
    /// </summary>
    private async Task StartShipApi()
    {
        var own = Path.Combine(TestRun.RepoRoot(), "013_IxdeTecShipAPI", "appsettings.json");
        var settings = File.Exists(own) ? JsonNode.Parse(File.ReadAllText(own))!.AsObject() : new JsonObject();
        ShipApiUrl = $"http://localhost:{TestRun.FreePort()}/";
        ShipApiGrpcUrl = $"http://localhost:{TestRun.FreePort()}/";
        var folder = Directory.CreateTempSubdirectory("branolin-tests-ship-api-").FullName;
        settings["Kestrel"] = new JsonObject
        {
            ["Endpoints"] = new JsonObject
            {
                ["Http"] = new JsonObject { ["Url"] = ShipApiUrl, ["Protocols"] = "Http1" },
                ["Grpc"] = new JsonObject { ["Url"] = ShipApiGrpcUrl, ["Protocols"] = "Http2" },
            },
        };
        settings["OracleSettings"] = new JsonObject
        {
            ["Host"] = "127.0.0.1", ["Port"] = ShipDatabase.Port, ["SID"] = "shipdb", ["Username"] = "g4vessel", ["Password"] = "g4vessel",
        };
        var addresses = settings["ServiceAddressOptions"] as JsonObject ?? new JsonObject();
        addresses["LinkClientAddress"] = LinkClientUrl.TrimEnd('/');
        addresses["AccessClientAddress"] = Url.TrimEnd('/');
        addresses["AccessClientGrpcAddress"] = GrpcUrl.TrimEnd('/');
        addresses["LinkTransferAddress"] = LinkTransferUrl;
        settings["ServiceAddressOptions"] = addresses;
        settings["DataDir"] = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), settings.ToJsonString());

        using var channel = Grpc.Net.Client.GrpcChannel.ForAddress(ShipApiGrpcUrl);
        var ship = new IxdeTec.Client.Ship.Ship.ShipClient(channel);
        // Should 013 exit at start, it is started again until it stays up.
        var until = DateTime.UtcNow.AddMinutes(5);
        while (true)
        {
            var process = StartProcess("013_IxdeTecShipAPI", "IxdeTec.Ship.API.dll", new(), "-c", folder);
            try
            {
                // Up once its gRPC endpoint answers at all.
                await WaitFor(async () =>
                {
                    if (process.HasExited) throw new ProcessExited();
                    try
                    {
                        await ship.GetShipInfoAsync(new Google.Protobuf.WellKnownTypes.Empty());
                    }
                    catch (Grpc.Core.RpcException e) when (e.StatusCode != Grpc.Core.StatusCode.Unavailable)
                    {
                    }
                    return true;
                }, 90);
                return;
            }
            catch (ProcessExited) when (DateTime.UtcNow < until)
            {
                _processes.Remove(process);
                await Task.Delay(5000);
            }
        }
    }

    public async Task DisposeAsync()
    {
        if (_factory != null) await _factory.DisposeAsync();
        foreach (var process in _processes)
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>Starts a program of the repository from its build folder, as README does.</summary>
    private Process StartProcess(string folder, string dll, Dictionary<string, string> environment, string arguments = "",
        string workingDirectory = null, System.Collections.Concurrent.ConcurrentQueue<string> output = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(TestRun.ProgramFolder(folder), dll) + " " + arguments)
        {
            WorkingDirectory = workingDirectory ?? TestRun.ProgramFolder(folder),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in environment) start.Environment[key] = value;
        var process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output?.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    /// <summary>Runs one of 022's Quartz jobs now and waits until it has finished.</summary>
    public async Task RunJob(string name)
    {
        var scheduler = await Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var done = new TaskCompletionSource();
        var listener = new JobDoneListener(name, done);
        scheduler.ListenerManager.AddJobListener(listener);
        try
        {
            await scheduler.TriggerJob(new JobKey(name));
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            scheduler.ListenerManager.RemoveJobListener(listener.Name);
        }
    }

    private sealed class JobDoneListener(string job, TaskCompletionSource done) : IJobListener
    {
        public string Name { get; } = "test-" + Guid.NewGuid();
        public ValueTask JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => default;
        public ValueTask JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => default;
        public ValueTask JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            // A run of the job's own schedule may end meanwhile; only the run triggered here counts.
            if (context.JobDetail.Key.Name == job && context.Trigger.Key.Name != job + "-trigger") done.TrySetResult();
            return default;
        }
    }

    public static Task WaitFor(Func<Task<bool>> condition, int seconds = 20) => TestRun.WaitFor(condition, seconds, e => e is not ProcessExited);

    private sealed class ProcessExited : Exception;

    private class Factory(IdentityProviderFixture fixture) : WebApplicationFactory<Startup>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Kestrel:Endpoints:Http:Url"] = fixture.Url,
                ["Kestrel:Endpoints:Grpc:Url"] = fixture.GrpcUrl,
                ["ServiceAddressOptions:LinkClientAddress"] = fixture.LinkClientUrl.TrimEnd('/'),
                ["ServiceAddressOptions:ShipApiGrpcAddress"] = fixture.ShipApiGrpcUrl,
                ["ServiceAddressOptions:LinkTransferAddress"] = fixture.LinkTransferUrl,
                ["CrewAuth:IssuersByPlatformHost:localhost"] = fixture.CloudUrl + "crewauth",
            }));
        }
    }
}
