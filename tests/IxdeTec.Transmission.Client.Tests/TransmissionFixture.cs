/*
 * Starts the whole transmission chain once per test collection, on ports picked at run time.
 * InitializeAsync must keep its order because each program is configured with the addresses of the
 * programs started before it: certificate files, then the Cloud program, then 027, then the ship
 * API in-process, then 014. The fixture waits for each program to answer before starting the next.
 * Every child process goes into one list, which DisposeAsync walks after disposing the ship API.
 * 022 starts only when a test calls StartIdentityProvider.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxdeTec.Ship.API;
using IxdeTec.Ship.API.Background;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeTec.Transmission.Client.Tests;

/// <summary>
/// Every test class marked with this collection name shares one fixture instance, so the processes
/// start once for all of them.
/// </summary>
[CollectionDefinition(nameof(TransmissionCollection))]
public class TransmissionCollection : ICollectionFixture<TransmissionFixture>;

/// <summary>
/// A run as README starts it, on free ports: the cloud stand-in with its https endpoint (a
/// certificate made for the run, trusted by the run's processes through SSL_CERT_FILE) and 027 with
/// the https cloud base address and an installation, as processes; the ship API through its own
/// Program and Startup on the ship database stand-in (SHIPDB_PORT, default 5433); 014 as a process
/// in its own folder.
/// </summary>
public class TransmissionFixture : IAsyncLifetime
{
    /// <summary>
    /// Every process started through Start, in start order; StopClient takes the client out once it
    /// has exited, so disposal does not handle it again.
    /// </summary>
    private readonly List<Process> _processes = [];
    private WebApplicationFactory<Startup> _shipApi;
    /// <summary>
    /// A new temporary folder per fixture; the certificate, key, shore folder, data folder, client
    /// folder, 027's database and client.log all live beneath it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("transmission-").FullName;
    public string CloudUrl { get; private set; }
    public string ShoreUrl { get; private set; }
    public string LinkUrl { get; private set; }
    public string ShipApiRestUrl { get; private set; }
    public string ShipApiGrpcUrl { get; private set; }
    /// <summary>022, where 014 introspects bearer tokens; started by StartIdentityProvider.</summary>
    public string IdentityUrl { get; } = $"http://localhost:{TestRun.FreePort()}/";
    public IServiceProvider ShipApi => _shipApi.Services;
    public string DataDir => Path.Combine(Folder, "shipdata");
    /// <summary>What 014 printed (its console log).</summary>
    public ConcurrentQueue<string> ClientLog { get; } = new();
    public HttpClient Cloud { get; private set; }
    public string ShoreFolder => Path.Combine(Folder, "shore");
    public string ClientFolder => Path.Combine(Folder, "client");
    public string Certificate => Path.Combine(Folder, "shore.crt");
    public Process Client { get; private set; }
    public string ClientUrl { get; private set; }

    /// <summary>
    /// Each step reads addresses set by earlier steps, so the steps cannot be reordered.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The certificate and key must exist before the Cloud program starts, since its https
        // endpoint loads them and every child process trusts the certificate through
        // SSL_CERT_FILE.
        MakeCertificate();
        CloudUrl = $"http://localhost:{TestRun.FreePort()}/";
        ShoreUrl = $"https://localhost:{TestRun.FreePort()}/";
        // The tests talk to the Cloud program over plain http at CloudUrl, while 027 is given the
        // https endpoint at ShoreUrl, which uses the run's certificate.
        Start("stubs/Cloud", "Cloud.dll", null, new()
        {
            ["Kestrel__Endpoints__Http__Url"] = CloudUrl,
            ["Kestrel__Endpoints__Https__Url"] = ShoreUrl,
            ["Kestrel__Endpoints__Https__Protocols"] = "Http1AndHttp2",
            ["Kestrel__Endpoints__Https__Certificate__Path"] = Certificate,
            ["Kestrel__Endpoints__Https__Certificate__KeyPath"] = Path.Combine(Folder, "shore.key"),
            ["Transmission__Folder"] = ShoreFolder,
        });
        Cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        // Polling a known route waits until the Cloud program listens; the installation registered
        // next uses the same identity and credentials that 027 stores below.
        await WaitFor(async () => (await Cloud.GetAsync("stub/livelink/connections")).IsSuccessStatusCode);
        (await Cloud.PostAsJsonAsync("stub/installations", new { Identity = "ship-one", Password = "secret", Name = "Ship One" })).EnsureSuccessStatusCode();

        LinkUrl = $"http://localhost:{TestRun.FreePort()}/";
        // 027's SQLite file is placed in the new run folder, so 027 starts with no stored state.
        Start("027_LanvoTecClientAPI", "LanvoTec.Client.API.dll", $"-c --database {Path.Combine(Folder, "lanvotec.sqlite3")}", new()
        {
            ["Kestrel__Endpoints__Http__Url"] = LinkUrl,
            ["CloudBaseUrl"] = ShoreUrl,
        });
        var link = new HttpClient { BaseAddress = new Uri(LinkUrl) };
        // The PUT is retried until it succeeds because 027 may not be listening yet; the follow-up
        // poll waits until the InstallationId route also answers with success.
        await WaitFor(async () => (await link.PutAsJsonAsync("InstallationInfo",
            new { Identity = "ship-one", Password = "secret", Name = "Ship One", BlobStorageLocation = "/data/blobs" })).IsSuccessStatusCode);
        await WaitFor(async () => (await link.GetAsync("InstallationInfo/InstallationId")).IsSuccessStatusCode);

        Directory.CreateDirectory(DataDir);
        // The ship API runs in this test process, so the .version file goes into this process's
        // current directory.
        await File.WriteAllTextAsync(Path.Combine(Directory.GetCurrentDirectory(), ".version"), "1.0.0\n");
        // Swagger reads the XML documentation beside the entry assembly, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "IxdeTec.Ship.API.xml"),
            Path.ChangeExtension(System.Reflection.Assembly.GetEntryAssembly()!.Location, "xml"), true);
        // Both URLs must be set before StartServer builds the host, because ConfigureWebHost
        // copies them into the Kestrel endpoint settings.
        ShipApiRestUrl = $"http://localhost:{TestRun.FreePort()}/";
        ShipApiGrpcUrl = $"http://localhost:{TestRun.FreePort()}/";
        _shipApi = new ShipApiFactory(this);
        // UseKestrel makes the factory listen on the configured real ports instead of an in-memory
        // server, so 014 and 027 in other processes can reach the ship API.
        _shipApi.UseKestrel();
        _shipApi.StartServer();

        Directory.CreateDirectory(ClientFolder);
        // 014 runs with ClientFolder as its working directory, so its appsettings.json is copied
        // there before the first start.
        File.Copy(Path.Combine(TestRun.ProgramFolder("014_IxdeTecTransmissionClient"), "appsettings.json"), Path.Combine(ClientFolder, "appsettings.json"));
        StartClient();
    }

    /// <summary>Starts 014 from its folder (again, after StopClient), with other settings if given.</summary>
    public void StartClient(Dictionary<string, string> settings = null)
    {
        // A new port is picked on each start and ClientUrl is updated, so callers must read
        // ClientUrl after StartClient.
        ClientUrl = $"http://localhost:{TestRun.FreePort()}/";
        // The 2-second worker intervals and the 1-second upload retry control how fast 014 acts;
        // the tests' limits of 60 or 90 seconds leave room for many rounds. Service addresses are
        // passed without their trailing slash.
        var environment = new Dictionary<string, string>
        {
            ["Kestrel__Endpoints__Http__Url"] = ClientUrl,
            ["ServiceOptions__IxdeTecShipApiAddress"] = ShipApiGrpcUrl.TrimEnd('/'),
            ["ServiceOptions__LinkClientAddress"] = LinkUrl.TrimEnd('/'),
            ["ServiceOptions__AccessClientAddress"] = IdentityUrl.TrimEnd('/'),
            ["BackgroundWorkersOptions__ShipApiLiveConnectionWorkerIntervalSeconds"] = "2",
            ["BackgroundWorkersOptions__UploadAvailableFilesWorkerIntervalSeconds"] = "2",
            ["BackgroundWorkersOptions__DownloadAvailableFilesWorkerIntervalSeconds"] = "2",
            ["BackgroundWorkersOptions__TransmissionStatusWorkerIntervalSeconds"] = "2",
            ["TransmissionOptions__UploadRetryIntervalSeconds"] = "1",
        };
        // Given settings are applied last and override the defaults above; for example,
        // TransmissionOptions__UploadRetryIntervalSeconds set to 5 replaces the 1. Null adds
        // nothing.
        foreach (var (key, value) in settings ?? []) environment[key] = value;
        Client = Start("014_IxdeTecTransmissionClient", "IxdeTec.Transmission.Client.dll", null, environment, ClientFolder);
        Client.OutputDataReceived += (_, line) => ClientLog.Enqueue(line.Data);
    }

    /// <summary>
    /// Starts 022 in a folder of its own (its database there), on the ship API and 027 of this run,
    /// and waits for its sign-in page.
    /// </summary>
    public async Task StartIdentityProvider()
    {
        // The copy overwrites, so a second call does not fail on an existing appsettings.json.
        var folder = Directory.CreateDirectory(Path.Combine(Folder, "identity")).FullName;
        File.Copy(Path.Combine(TestRun.ProgramFolder("022_BranoLinClient"), "appsettings.json"), Path.Combine(folder, "appsettings.json"), true);
        // IdentityUrl is the address fixed at construction, which 014 already holds; the other two
        // ports are picked fresh for this start.
        Start("022_BranoLinClient", "BranoLin.Client.dll", null, new()
        {
            ["Kestrel__Endpoints__Http__Url"] = IdentityUrl,
            ["Kestrel__Endpoints__Grpc__Url"] = $"http://localhost:{TestRun.FreePort()}/",
            ["ServiceAddressOptions__LinkClientAddress"] = LinkUrl.TrimEnd('/'),
            ["ServiceAddressOptions__ShipApiGrpcAddress"] = ShipApiGrpcUrl,
            ["ServiceAddressOptions__LinkTransferAddress"] = $"http://localhost:{TestRun.FreePort()}/",
        }, folder);
        using var http = new HttpClient { BaseAddress = new Uri(IdentityUrl) };
        // The OpenID discovery document answering with success is taken as the point where 022 is
        // ready.
        await WaitFor(async () => (await http.GetAsync(".well-known/openid-configuration")).IsSuccessStatusCode);
    }

    /// <summary>A REST client of the ship API signed in (cookie) as the ship's admin.</summary>
    public async Task<(HttpClient Http, CookieContainer Cookies)> SignIn()
    {
        // The container is returned with the client so callers can read or reuse the sign-in
        // cookie; EnsureSuccessStatusCode throws if the login is refused.
        var cookies = new CookieContainer();
        var rest = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(ShipApiRestUrl) };
        (await rest.PostAsJsonAsync("api/v1/Authentication/Login", new { username = "admin@ship.example", password = "Admin123!" })).EnsureSuccessStatusCode();
        return (rest, cookies);
    }

    public void StopClient()
    {
        // Kill(true) also ends the dotnet host's child processes; the list entry is removed only
        // after the process has exited.
        Client.Kill(true);
        Client.WaitForExit();
        _processes.Remove(Client);
    }

    public async Task DisposeAsync()
    {
        // The log is written first, so it is saved even if a later step throws.
        await File.WriteAllLinesAsync(Path.Combine(Folder, "client.log"), ClientLog);
        // _shipApi is null when InitializeAsync failed before the factory was created.
        if (_shipApi != null) await _shipApi.DisposeAsync();
        // Reverse order stops the most recently started process first and the Cloud program, which
        // was started first, last.
        foreach (var process in Enumerable.Reverse(_processes))
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>Starts a program from its build folder (or the given one), with the run's certificate trusted.</summary>
    protected Process Start(string project, string dll, string arguments, Dictionary<string, string> environment, string workingDirectory = null)
    {
        // bin is the program's build folder; the dll path is absolute, so any working directory
        // works.
        var bin = TestRun.ProgramFolder(project);
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(bin, dll)} {arguments}")
        {
            WorkingDirectory = workingDirectory ?? bin, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // SSL_CERT_FILE points OpenSSL-based TLS in the child at the run's certificate. The
        // caller's environment is applied afterwards and can override it.
        start.Environment["SSL_CERT_FILE"] = Certificate;
        foreach (var (key, value) in environment) start.Environment[key] = value;
        var process = Process.Start(start)!;
        // The empty handlers and the Begin...ReadLine calls keep both redirected streams drained,
        // so a child that writes a lot does not block on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private void MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Marking the certificate as a certificate authority, with no path length limit, lets the
        // same self-signed certificate act as trust root in SSL_CERT_FILE and as server
        // certificate.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // Valid from an hour ago to a day ahead, which allows for small clock differences and
        // covers a whole run.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Certificate, certificate.ExportCertificatePem());
        // The key is written as PKCS#8 PEM next to the certificate, where the Cloud program's
        // KeyPath setting points.
        File.WriteAllText(Path.Combine(Folder, "shore.key"), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// Defaults to 60 seconds; the upload tests pass 90.
    /// </summary>
    public static Task WaitFor(Func<Task<bool>> condition, int seconds = 60) => TestRun.WaitFor(condition, seconds);

    private class ShipApiFactory(TransmissionFixture fixture) : WebApplicationFactory<Startup>
    {
        /// <summary>Program's own host builder (appsettings.json, logging, Kestrel, Startup).</summary>
        protected override IHostBuilder CreateHostBuilder() =>
            (IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, null);

        /// <summary>
        /// These in-memory values are added after Program's own configuration sources, so they take
        /// precedence over appsettings.json for endpoints, the database and service addresses;
        /// SHIPDB_PORT falls back to 5433.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Kestrel:Endpoints:Http:Url"] = fixture.ShipApiRestUrl,
                ["Kestrel:Endpoints:Grpc:Url"] = fixture.ShipApiGrpcUrl,
                ["Kestrel:Endpoints:Grpc:Protocols"] = "Http2",
                ["OracleSettings:Host"] = "127.0.0.1",
                ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
                ["OracleSettings:SID"] = "shipdb",
                ["OracleSettings:Username"] = "g4vessel",
                ["OracleSettings:Password"] = "g4vessel",
                ["ServiceAddressOptions:LinkClientAddress"] = fixture.LinkUrl.TrimEnd('/'),
                // 022 is not started: the REST sign-in is not used here
                ["ServiceAddressOptions:AccessClientAddress"] = "http://localhost:5005",
                ["ServiceAddressOptions:AccessClientGrpcAddress"] = "http://localhost:5006",
                ["NetworkControl:Ping:IP"] = "127.0.0.1",
                ["GatewaySpeedListener:BindAddress"] = "127.0.0.1",
                ["DataDir"] = fixture.DataDir,
            }));
            // The service manager's UDP port (4592) is fixed in code; its listener stays out when
            // another ship API on this machine holds it.
            builder.ConfigureServices(services =>
            {
                // Binding the port and releasing it at once checks whether the port is free; a
                // SocketException means another process holds it.
                try
                {
                    new UdpClient(new IPEndPoint(IPAddress.Any, IxdeTec.Ship.Application.ServiceConstants.ServiceManagerUdpPortNumber)).Dispose();
                }
                catch (SocketException)
                {
                    // Single throws unless exactly one registration has this implementation type.
                    services.Remove(services.Single(s => s.ImplementationType == typeof(ServiceManagerUdpWorker)));
                }
            });
        }
    }
}
