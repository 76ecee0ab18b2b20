using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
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
    public string Identity { get; } = "ship-" + Guid.NewGuid().ToString("N")[..8];
    public const string Password = "secret";

    protected virtual bool StoreInstallation => true;
    protected virtual Task BeforeStart() => Task.CompletedTask;
    protected virtual void ConfigureServices(IServiceCollection services) { }

    public async Task InitializeAsync()
    {
        var cloudPort = FreePort();
        CloudUrl = $"http://localhost:{cloudPort}/";
        var testBin = AppContext.BaseDirectory.TrimEnd('/');
        var configuration = Path.GetFileName(Path.GetDirectoryName(testBin));
        var cloudBin = Path.Combine(RepoRoot(), "stubs", "Cloud", "bin", configuration, "net10.0");
        var start = new ProcessStartInfo("dotnet", "Cloud.dll") { WorkingDirectory = cloudBin, RedirectStandardOutput = true };
        start.Environment["Kestrel__Endpoints__Http__Url"] = CloudUrl;
        _cloud = Process.Start(start);
        _cloud.OutputDataReceived += (_, _) => { };
        _cloud.BeginOutputReadLine();
        Cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        await WaitFor(async () => (await Cloud.GetAsync("stub/livelink/connections")).IsSuccessStatusCode);
        var registered = await Cloud.PostAsJsonAsync("stub/installations", new { Identity, Password, Name = "Ship One" });
        CloudInstallationId = (await registered.Content.ReadFromJsonAsync<JsonObject>())!["installationId"]!.GetValue<Guid>();

        await BeforeStart();

        var apiPort = FreePort();
        ApiUrl = $"http://localhost:{apiPort}/";
        Program.ApplicationOptions = new ApplicationOptions { DatabaseName = Path.Combine(Path.GetTempPath(), $"lanvotec-{Guid.NewGuid():N}.sqlite3") };
        _factory = new Factory(this);
        _factory.UseKestrel();
        _factory.StartServer();
        Api = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        ClientService = new LanvoTecClientService(new HttpClient { BaseAddress = new Uri(ApiUrl) }, NullLogger<LanvoTecClientService>.Instance);

        if (StoreInstallation)
        {
            (await Api.PutAsJsonAsync("InstallationInfo", new { Identity, Password, Name = "Ship One", BlobStorageLocation = "/data/blobs" })).EnsureSuccessStatusCode();
        }
    }

    public async Task DisposeAsync()
    {
        await _factory.DisposeAsync();
        _cloud.Kill();
        _cloud.WaitForExit();
    }

    /// <summary>The requests the cloud stand-in received on a path containing the text.</summary>
    public async Task<JsonArray> CloudRequests(string path) =>
        (await Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=" + Uri.EscapeDataString(path)))!;

    public Task PushLiveLink(string topic, string message, params string[] serviceNames) =>
        Cloud.PostAsJsonAsync("stub/livelink/notify", new { topic, message, serviceNames = serviceNames.Length == 0 ? null : serviceNames });

    public Task WaitForLiveLink() =>
        WaitFor(async () => await Api.GetFromJsonAsync<bool>("liveLinkNotification"), 40);

    public static async Task WaitFor(Func<Task<bool>> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (Exception) when (DateTime.UtcNow < until)
            {
            }
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + seconds + " s");
            await Task.Delay(200);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    private class Factory(ClientApiFixture fixture) : WebApplicationFactory<Startup>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Kestrel:Endpoints:Http:Url"] = fixture.ApiUrl,
                ["CloudBaseUrl"] = fixture.CloudUrl,
            }));
            builder.ConfigureServices(fixture.ConfigureServices);
        }

        /// <summary>Migrates before the hosted services start, as Program does.</summary>
        protected override IHost CreateHost(IHostBuilder builder)
        {
            var host = builder.Build();
            host.MigrateDbContext<ConfigContext>().GetAwaiter().GetResult();
            host.Start();
            return host;
        }
    }
}
