using System.Data.Common;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Dapper;
using Grpc.Net.Client;
using IxdeTec.Ship.API;
using IxdeTec.Ship.API.Background;
using IxdeTec.Ship.Common.Oracle;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeTec.Ship.API.Tests;

/// <summary>
/// Every class marked with this collection shares one fixture instance. The assembly-level
/// attribute disables parallel runs, so tests that change shared rows or fixed ports run one at a
/// time.
/// </summary>
[CollectionDefinition(nameof(ShipApiCollection))]
public class ShipApiCollection : ICollectionFixture<ShipApiFixture>;

/// <summary>
/// The ship API started through its own Program and Startup on real ports (REST and h2c gRPC), on
/// the ship database stand-in (SHIPDB_PORT, default 5433), with the cloud stand-in and 027 started
/// as processes the way README starts them. The rows the tests change are put back first.
/// </summary>
public class ShipApiFixture : IAsyncLifetime
{
    /// <summary>
    /// The three child processes are killed in DisposeAsync. Each stays null if InitializeAsync
    /// failed before starting it.
    /// </summary>
    private Process _cloud;
    private Process _serviceManager;
    private Process _client;
    /// <summary>
    /// Hosts the ship API in this process, so tests can resolve its services.
    /// </summary>
    private WebApplicationFactory<Startup> _factory;

    /// <summary>
    /// The URLs end with a slash so relative routes can be appended. ClientUrl is trimmed of it
    /// where the host needs a bare address.
    /// </summary>
    public string RestUrl { get; private set; }
    public string GrpcUrl { get; private set; }
    public string ClientUrl { get; private set; }
    public string CloudUrl { get; private set; }
    public HttpClient ServiceManager { get; private set; }
    /// <summary>
    /// A unique temporary folder per fixture, named with the first 8 hex digits of a GUID. It holds
    /// 027's SQLite file and the files the ship API writes.
    /// </summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "shipapi-data-" + Guid.NewGuid().ToString("N")[..8]);
    public HttpClient Cloud { get; private set; }
    public HttpClient Client { get; private set; }
    public GrpcChannel Channel { get; private set; }
    /// <summary>
    /// Valid only after InitializeAsync has created the factory.
    /// </summary>
    public IServiceProvider Services => _factory.Services;

    public static string DatabasePort => Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433";

    public async Task InitializeAsync()
    {
        // The reset runs before anything starts, so no program sees rows left over from an earlier
        // run.
        await ResetDatabase();
        Directory.CreateDirectory(DataDir);
        // Written to the working directory before the host starts.
        await File.WriteAllTextAsync(Path.Combine(Directory.GetCurrentDirectory(), ".version"), "9.8.7\n");
        // Swagger reads the XML documentation beside the entry assembly, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "IxdeTec.Ship.API.xml"),
            Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, "xml"), true);

        CloudUrl = $"http://localhost:{TestRun.FreePort()}/";
        var cloud = new ProcessStartInfo("dotnet", "Cloud.dll")
        {
            WorkingDirectory = TestRun.ProgramFolder("stubs/Cloud"),
            RedirectStandardOutput = true
        };
        // Double underscores in an environment variable map to the configuration key
        // Kestrel:Endpoints:Http:Url.
        cloud.Environment["Kestrel__Endpoints__Http__Url"] = CloudUrl;
        _cloud = Start(cloud);
        Cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        await WaitFor(async () => (await Cloud.GetAsync("stub/livelink/connections")).IsSuccessStatusCode);
        var identity = "ship-" + Guid.NewGuid().ToString("N")[..8];
        (await Cloud.PostAsJsonAsync("stub/installations", new { Identity = identity, Password = "secret", Name = "MV Example" }))
            .EnsureSuccessStatusCode();

        // The ship's service manager stand-in (manual connect), started as README does.
        var serviceManager = new ProcessStartInfo("dotnet", "ServiceManager.dll")
        {
            WorkingDirectory = TestRun.ProgramFolder("stubs/ServiceManager"),
            RedirectStandardOutput = true
        };
        ServiceManager = new HttpClient { BaseAddress = new Uri($"http://localhost:{TestRun.FreePort()}/") };
        serviceManager.Environment["Kestrel__Endpoints__Http__Url"] = ServiceManager.BaseAddress.ToString();
        _serviceManager = Start(serviceManager);
        await WaitFor(async () => (await ServiceManager.GetAsync("stub/requests")).IsSuccessStatusCode);

        ClientUrl = $"http://localhost:{TestRun.FreePort()}/";
        // The SQLite database path lies inside DataDir, so it is removed along with it.
        var client = new ProcessStartInfo("dotnet",
            $"LanvoTec.Client.API.dll -c --database {Path.Combine(DataDir, "client.sqlite3")}")
        {
            WorkingDirectory = TestRun.ProgramFolder("027_LanvoTecClientAPI"),
            RedirectStandardOutput = true
        };
        client.Environment["Kestrel__Endpoints__Http__Url"] = ClientUrl;
        client.Environment["CloudBaseUrl"] = CloudUrl;
        _client = Start(client);
        Client = new HttpClient { BaseAddress = new Uri(ClientUrl) };
        // The PUT is retried until it succeeds. It serves as both 027's readiness check and its
        // registration with the installation created on the cloud.
        await WaitFor(async () => (await Client.PutAsJsonAsync("InstallationInfo",
            new { Identity = identity, Password = "secret", Name = "MV Example", BlobStorageLocation = "/data/blobs" })).IsSuccessStatusCode);

        RestUrl = $"http://localhost:{TestRun.FreePort()}/";
        // REST and gRPC get separate ports, which match the two Kestrel endpoints set in
        // ConfigureWebHost.
        GrpcUrl = $"http://localhost:{TestRun.FreePort()}/";
        _factory = new Factory(this);
        // UseKestrel makes the factory listen on the real ports instead of an in-memory test
        // server, so external processes and the gRPC channel can reach it.
        _factory.UseKestrel();
        // Starts the host now rather than on first client creation, so it is running when
        // InitializeAsync returns.
        _factory.StartServer();
        // The plain http address makes this an unencrypted HTTP/2 channel to the gRPC endpoint.
        Channel = GrpcChannel.ForAddress(GrpcUrl);
    }

    /// <summary>
    /// The host is stopped before the processes it talks to are killed. Null checks cover an
    /// InitializeAsync that failed part-way.
    /// </summary>
    public async Task DisposeAsync()
    {
        Channel?.Dispose();
        if (_factory != null) await _factory.DisposeAsync();
        foreach (var process in new[] { _client, _cloud, _serviceManager })
        {
            if (process == null) continue;
            process.Kill();
            // Waiting for exit lets the processes release their ports and files before DataDir is
            // deleted.
            process.WaitForExit();
        }
        // Recursive delete removes the SQLite database and the saved speed peaks.
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
    }

    /// <summary>A REST client with its own cookie jar.</summary>
    public HttpClient Rest() => new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(RestUrl) };

    /// <summary>A REST client signed in through Authentication/Login.</summary>
    public async Task<HttpClient> SignedIn(string username, string password)
    {
        // Each signed-in client has its own cookie jar, so several users can be signed in at once.
        var rest = Rest();
        var response = await rest.PostAsJsonAsync("api/v1/Authentication/Login", new { username, password });
        // Asserts success here, so a test fails at the sign-in rather than on a later 401.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return rest;
    }

    /// <summary>Runs SQL on the ship database, as the ship API reaches it.</summary>
    public static async Task<T> Database<T>(Func<DbConnection, Task<T>> action)
    {
        // A throwaway configuration and container are built on every call, with the same settings
        // the host gets, so SQL reaches the same database.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(DatabaseSettings()).Build();
        var services = new ServiceCollection();
        services.AddOracleSupport(configuration);
        // The provider is disposed after the action, together with the scoped connection it
        // resolved.
        await using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<DbConnection>());
    }

    /// <summary>
    /// These keys are also copied into the host's configuration in ConfigureWebHost.
    /// </summary>
    private static Dictionary<string, string> DatabaseSettings() => new()
    {
        ["OracleSettings:Host"] = "127.0.0.1",
        ["OracleSettings:Port"] = DatabasePort,
        ["OracleSettings:SID"] = "shipdb",
        ["OracleSettings:Username"] = "g4vessel",
        ["OracleSettings:Password"] = "g4vessel",
    };

    /// <summary>The seeded sign-ins, role app passwords and reset requests as seed.sql has them.</summary>
    private static Task ResetDatabase() => Database(db => db.ExecuteAsync(@"
        UPDATE DV_USER SET USR_HASHEDANDSALTEDPWD = NULL, USR_FORCECHANGEPASSWORD = 0, USR_ROWSTATUS = 0
        WHERE USR_USERID IN (7000000001, 7000000002, 7000000003);
        DELETE FROM DV_ROLEAPPPASSWORD WHERE RAP_ROLEAPPPASSWORDID <> 7000000001;
        DELETE FROM DV_RESETPASSWORD WHERE RSP_RESETPASSWORDID <> 7000000001;
        UPDATE DV_RESETPASSWORD SET RSP_STATUS = 0, USR_USERID_APPROVER = NULL, RSP_APPROVETIME = NULL;
        UPDATE DV_VESSEL SET VES_UBACENABLED = 0;
        UPDATE DV_HIRE SET HIR_TO = TRUNC(get_utc_date()) + 90 WHERE HIR_HIREID = 7000000002;
        DELETE FROM DV_ADDRESS WHERE ADR_EMAIL LIKE '%@test.example'"));

    /// <summary>
    /// Defaults to 30 seconds. Callers pass 60 where a background worker or LiveLink must act
    /// first.
    /// </summary>
    public static Task WaitFor(Func<Task<bool>> condition, int seconds = 30) => TestRun.WaitFor(condition, seconds);

    /// <summary>
    /// The redirected output is read asynchronously and thrown away. This keeps the pipe drained,
    /// since a full pipe that is never read would block the child's writes.
    /// </summary>
    private static Process Start(ProcessStartInfo start)
    {
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Builds the host from Program rather than the factory's default, then layers test settings
    /// and service changes on top.
    /// </summary>
    private class Factory(ShipApiFixture fixture) : WebApplicationFactory<Startup>
    {
        /// <summary>Program's own host builder (appsettings.json, logging, Kestrel, Startup).</summary>
        protected override IHostBuilder CreateHostBuilder() =>
            (IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, null);

        /// <summary>
        /// The in-memory source is added after Program's configuration, so its values override
        /// appsettings.json for the same keys.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>(DatabaseSettings())
            {
                ["Kestrel:Endpoints:Http:Url"] = fixture.RestUrl,
                ["Kestrel:Endpoints:Grpc:Url"] = fixture.GrpcUrl,
                ["ServiceAddressOptions:LinkClientAddress"] = fixture.ClientUrl.TrimEnd('/'),
                ["ServiceManagerOptions:ServiceManagerUrl"] = fixture.ServiceManager.BaseAddress.ToString(),
                ["DataDir"] = fixture.DataDir,
                // The Network Control gateway worker tests its gateways every 2 s (60 s by default).
                ["NetworkControl:Ping:IntervalMs"] = "2000",
            }));
            // The Single lookup throws unless ServiceManagerUdpWorker is registered exactly once
            // by implementation type.
            builder.ConfigureServices(services =>
            {
                // The service manager's UDP port (4592) is fixed in code; another ship API on this
                // machine may hold it.
                var udp = services.Single(s => s.ImplementationType == typeof(ServiceManagerUdpWorker));
                // Removing the registration keeps that hosted worker from starting and binding its
                // UDP port.
                services.Remove(udp);
            });
        }
    }
}
