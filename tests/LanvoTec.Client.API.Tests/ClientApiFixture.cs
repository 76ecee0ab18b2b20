/*
 * Runs 027 inside the test process on a real port with a fresh SQLite file, and the Cloud program
 * as a child process. InitializeAsync starts the Cloud program and waits for it, registers an
 * installation under a random identity, runs BeforeStart, starts 027 through WebApplicationFactory
 * and, unless StoreInstallation is false, stores the same identity in 027. Subclasses shape the
 * run through three virtual members; helpers read the Cloud program's request log and push
 * live-link messages through it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LanvoTec.Client.API;
using LanvoTec.Client.API.Extensions;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvoTec.Client.API.Tests;

/// <summary>
/// The cloud stand-in (stubs/Cloud, as a process) and 027 started through its own Program and
/// Startup on a real port, with a fresh database; the installation is stored through
/// PUT InstallationInfo unless a subclass says otherwise.
/// </summary>
public class ClientApiFixture : IAsyncLifetime
{
    private Process _cloud;
    private WebApplicationFactory<Startup> _factory;

    public string CloudUrl { get; private set; }
    public string ApiUrl { get; private set; }
    public HttpClient Cloud { get; private set; }
    public HttpClient Api { get; private set; }
    public IServiceProvider Services => _factory.Services;
    public Guid CloudInstallationId { get; private set; }
    public LanvoTecClientService ClientService { get; private set; }
    /// <summary>
    /// Random per fixture instance, so each fixture registers its own installation in the Cloud
    /// program.
    /// </summary>
    public string Identity { get; } = "ship-" + Guid.NewGuid().ToString("N")[..8];
    public const string Password = "secret";

    /// <summary>
    /// A subclass returns false to start 027 with no installation stored.
    /// </summary>
    protected virtual bool StoreInstallation => true;
    /// <summary>
    /// Runs after the cloud installation exists and before 027 starts, so whatever it puts into the
    /// Cloud program is already there when 027 first asks.
    /// </summary>
    protected virtual Task BeforeStart() => Task.CompletedTask;
    /// <summary>
    /// Called from the factory's ConfigureServices, which runs after Startup's registrations, so a
    /// service registered here is the one resolved when only one is taken.
    /// </summary>
    protected virtual void ConfigureServices(IServiceCollection services) { }

    public async Task InitializeAsync()
    {
        var cloudPort = TestRun.FreePort();
        CloudUrl = $"http://localhost:{cloudPort}/";
        var cloudBin = TestRun.ProgramFolder("stubs/Cloud");
        // Only standard output is redirected; the empty handler with BeginOutputReadLine keeps it
        // drained.
        var start = new ProcessStartInfo("dotnet", "Cloud.dll") { WorkingDirectory = cloudBin, RedirectStandardOutput = true };
        start.Environment["Kestrel__Endpoints__Http__Url"] = CloudUrl;
        _cloud = Process.Start(start);
        _cloud.OutputDataReceived += (_, _) => { };
        _cloud.BeginOutputReadLine();
        Cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        // Polling a known route waits until the Cloud program listens; the installation id from
        // the registration reply is kept for later comparison.
        await WaitFor(async () => (await Cloud.GetAsync("stub/livelink/connections")).IsSuccessStatusCode);
        var registered = await Cloud.PostAsJsonAsync("stub/installations", new { Identity, Password, Name = "Ship One" });
        CloudInstallationId = (await registered.Content.ReadFromJsonAsync<JsonObject>())!["installationId"]!.GetValue<Guid>();

        await BeforeStart();

        var apiPort = TestRun.FreePort();
        ApiUrl = $"http://localhost:{apiPort}/";
        // Program.ApplicationOptions is static and must be set before the host is built; a new
        // Guid in the file name gives each fixture its own database.
        Program.ApplicationOptions = new ApplicationOptions { DatabaseName = Path.Combine(Path.GetTempPath(), $"lanvotec-{Guid.NewGuid():N}.sqlite3") };
        _factory = new Factory(this);
        _factory.UseKestrel();
        _factory.StartServer();
        Api = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        // The library client pointed at 027, with a logger that discards output.
        ClientService = new LanvoTecClientService(new HttpClient { BaseAddress = new Uri(ApiUrl) }, NullLogger<LanvoTecClientService>.Instance);

        if (StoreInstallation)
        {
            (await Api.PutAsJsonAsync("InstallationInfo", new { Identity, Password, Name = "Ship One", BlobStorageLocation = "/data/blobs" })).EnsureSuccessStatusCode();
        }
    }

    public async Task DisposeAsync()
    {
        // The in-process host is disposed before the Cloud program is killed.
        await _factory.DisposeAsync();
        _cloud.Kill();
        _cloud.WaitForExit();
    }

    /// <summary>The requests the cloud stand-in received on a path containing the text.</summary>
    public async Task<JsonArray> CloudRequests(string path) =>
        (await Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=" + Uri.EscapeDataString(path)))!;

    /// <summary>
    /// With no names, serviceNames is sent as null rather than as an empty array.
    /// </summary>
    public Task PushLiveLink(string topic, string message, params string[] serviceNames) =>
        Cloud.PostAsJsonAsync("stub/livelink/notify", new { topic, message, serviceNames = serviceNames.Length == 0 ? null : serviceNames });

    /// <summary>
    /// Polls 027's liveLinkNotification route, which returns a bool, for up to 40 seconds.
    /// </summary>
    public Task WaitForLiveLink() =>
        WaitFor(async () => await Api.GetFromJsonAsync<bool>("liveLinkNotification"), 40);

    /// <summary>
    /// Defaults to 20 seconds, a shorter limit than the transmission fixture's 60.
    /// </summary>
    public static Task WaitFor(Func<Task<bool>> condition, int seconds = 20) => TestRun.WaitFor(condition, seconds);

    private class Factory(ClientApiFixture fixture) : WebApplicationFactory<Startup>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Kestrel:Endpoints:Http:Url"] = fixture.ApiUrl,
                ["CloudBaseUrl"] = fixture.CloudUrl,
            }));
            // fixture.ConfigureServices is virtual, so a subclass override is the one that runs
            // here.
            builder.ConfigureServices(fixture.ConfigureServices);
        }

        /// <summary>Migrates before the hosted services start, as Program does.</summary>
        protected override IHost CreateHost(IHostBuilder builder)
        {
            // CreateHost is synchronous, so the migration is awaited by blocking; Start then runs
            // the hosted services on the migrated database.
            var host = builder.Build();
            host.MigrateDbContext<ConfigContext>().GetAwaiter().GetResult();
            host.Start();
            return host;
        }
    }
}
