/*
 * Tests 027 end to end under MainFixture: ClientLink listeners, config caching, cloud addresses,
 * health and runtime routes, key rotation and encryption, notifications, status and version
 * reports, log retrieval, service control and carrier detection. Before 027 starts, MainFixture
 * stores a carrier that points at a loopback TCP listener, writes .version files and swaps Windows
 * service control for a recorder. Most tests wait for the live link, push a message through the
 * Cloud program and poll 027 or the Cloud program's request log. One MainFixture serves the whole
 * class, so request counts accumulate across tests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.HostedServices;
using LanvoTec.Client.API.HostedServices.CarrierDetection;
using LanvoTec.Client.API.HostedServices.RotatingKey;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.HostServiceControl;
using LanvoTec.Messages;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Services.ServiceStatus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API.Tests;

/// <summary>
/// Installation stored, a carrier in the cloud's installation info with a listener on loopback,
/// .version files in place, and Windows service control recorded instead of run.
/// </summary>
public class MainFixture : ClientApiFixture
{
    /// <summary>
    /// Port 0 lets the operating system choose; BeforeStart reads the chosen port after Start.
    /// </summary>
    public TcpListener CarrierListener { get; } = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The provider id the carrier-detection test later looks up in 027's container and in change
    /// events.
    /// </summary>
    public Guid CarrierProviderId { get; } = Guid.NewGuid();
    public ServiceControlRecorder ServiceControl { get; } = new();

    protected override async Task BeforeStart()
    {
        CarrierListener.Start();
        // The carrier is stored under this fixture's identity before 027 starts, so it is in the
        // installation info on 027's first read.
        var port = ((IPEndPoint)CarrierListener.LocalEndpoint).Port;
        (await Cloud.PutAsJsonAsync($"stub/installations/{Identity}/carriers", Carrier(Guid.NewGuid(), CarrierProviderId, "Sat One", port))).EnsureSuccessStatusCode();

        // RuntimeInformationService reads the client's and the dependencies' .version files.
        await File.WriteAllTextAsync(Path.Combine(Directory.GetCurrentDirectory(), ".version"), "1.4.2\n");
        var dependencies = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrato", "Platform", "Dependencies");
        Directory.CreateDirectory(dependencies);
        // Written only if missing, so an existing dependencies .version on the machine is kept.
        if (!File.Exists(Path.Combine(dependencies, ".version"))) await File.WriteAllTextAsync(Path.Combine(dependencies, ".version"), "2.0.0\n");
    }

    /// <summary>
    /// Registered after Startup's services, so service-control messages end up only in
    /// ServiceControl.Calls.
    /// </summary>
    protected override void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton<IWindowsService>(ServiceControl);

    /// <summary>
    /// Builds the carrier object used both for the installation carriers route and for
    /// CarrierDetection notices; id, provider id, name and port come from the caller, and the other
    /// ids are new on each call.
    /// </summary>
    public static object Carrier(Guid id, Guid providerId, string name, int port) => new
    {
        Id = id,
        OrgUnitId = Guid.NewGuid(),
        Created = DateTimeOffset.UtcNow,
        Provider = new
        {
            Id = providerId,
            Owner = Guid.NewGuid(),
            ProviderName = name,
            CarrierType = new { Id = Guid.NewGuid(), Type = "VSAT" },
            IpAndPort = new { Id = Guid.NewGuid(), Ip = "127.0.0.1", Port = port }
        }
    };
}

/// <summary>
/// Each overload records the action word and the service name, ignores the wait time and token, and
/// reports success.
/// </summary>
public class ServiceControlRecorder : IWindowsService
{
    public ConcurrentQueue<string> Calls { get; } = new();
    private Task<bool> Keep(string call) { Calls.Enqueue(call); return Task.FromResult(true); }
    public Task<bool> Start(string s, CancellationToken c) => Keep("Start " + s);
    public Task<bool> Start(string s, TimeSpan w, CancellationToken c) => Keep("Start " + s);
    public Task<bool> Stop(string s, CancellationToken c) => Keep("Stop " + s);
    public Task<bool> Stop(string s, TimeSpan w, CancellationToken c) => Keep("Stop " + s);
    public Task<bool> Restart(string s, CancellationToken c) => Keep("Restart " + s);
    public Task<bool> Restart(string s, TimeSpan w, CancellationToken c) => Keep("Restart " + s);
}

public class ClientApiTests(MainFixture fx) : IClassFixture<MainFixture>
{
    [Fact]
    public async Task ClientLink_client_gets_status_carrier_and_its_notifications()
    {
        // The listener must first see a connected status and a carrier-changed message, and only
        // then are the pushes sent.
        await fx.WaitForLiveLink();
        await using var listener = await new ClientListener(fx.ApiUrl, "Test.Client").Start();

        await listener.WaitFor<LanvoTecLiveLinkStatus>(s => s.Connected);
        await listener.WaitFor<LanvoTecCarrierChanged>(_ => true);

        // The push for Someone.Else goes out before the one for Test.Client, so the DoesNotContain
        // check runs after both were sent.
        await fx.PushLiveLink("Other.Topic", "for someone else", "Someone.Else");
        await fx.PushLiveLink("Test.Topic", "hello", "Test.Client");
        var notification = await listener.WaitFor<LanvoTecNotification>(n => n.Topic == "Test.Topic");
        Assert.Equal("hello", notification.Message);
        Assert.DoesNotContain(listener.Received.OfType<LanvoTecNotification>(), n => n.Topic == "Other.Topic");
    }

    [Fact]
    public async Task Config_is_served_from_cache_until_a_ConfigChanged_notice()
    {
        await fx.WaitForLiveLink();
        // Reading v1 once fills 027's cache; the v2 change in the Cloud program is not seen by the
        // second read.
        await fx.Cloud.PutAsync("stub/config/Svc.A", new StringContent("v1"));
        Assert.Equal("v1", await fx.Api.GetStringAsync("config/service/Svc.A"));

        await fx.Cloud.PutAsync("stub/config/Svc.A", new StringContent("v2"));
        Assert.Equal("v1", await fx.Api.GetStringAsync("config/service/Svc.A"));

        // A push on the service name plus ConfigChanged, with no service names, makes 027 fetch
        // the value again.
        await fx.PushLiveLink("Svc.A.ConfigChanged", "changed");
        await ClientApiFixture.WaitFor(async () => await fx.Api.GetStringAsync("config/service/Svc.A") == "v2");
        // Two fetches reach the Cloud program, one for v1 and one after the notice; the cached
        // read adds none.
        Assert.Equal(2, (await fx.CloudRequests("/v1/Config/Svc.A")).Count);
    }

    [Fact]
    public async Task Cloud_addresses_derive_from_the_base_address()
    {
        // Each address is built from CloudUrl: api/ plus the server name for GetServerUrl, and
        // auth/ for AuthServiceUrl.
        Assert.Equal(new Uri(fx.CloudUrl + "api/em-test"), await fx.ClientService.GetServerUrl("em-test"));
        Assert.Equal(fx.CloudUrl, await fx.ClientService.GetServerAddress("http"));
        Assert.Equal(fx.CloudUrl + "auth/", await fx.Api.GetStringAsync("config/AuthServiceUrl"));
        var cloud = await fx.Api.GetFromJsonAsync<JsonObject>("config/cloud");
        Assert.Equal(fx.CloudUrl + "api/dp-client-public-api", cloud!["clientApiUrl"]!["uri"]!.GetValue<string>());
        // Asking for the ftp scheme makes the ServerAddress route answer 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await fx.Api.GetAsync("config/ServerAddress/ftp")).StatusCode);
    }

    [Fact]
    public async Task Health_checks_dns_tcp_certificate_and_proxy()
    {
        var dns = await fx.Api.GetFromJsonAsync<JsonObject>("health/dns?hostname=localhost");
        Assert.True(dns!["dnsResolvedSuccessfully"]!.GetValue<bool>());

        var cloudPort = new Uri(fx.CloudUrl).Port;
        var tcp = await fx.Api.GetFromJsonAsync<JsonObject>($"health/tcp?ipAddress=127.0.0.1&portNo={cloudPort}");
        Assert.True(tcp!["connectionEstablished"]!.GetValue<bool>());
        // A freshly picked free port has no listener, so the connection fails; an address that
        // does not parse is rejected with 400.
        var closed = await fx.Api.GetFromJsonAsync<JsonObject>($"health/tcp?ipAddress=127.0.0.1&portNo={TestRun.FreePort()}");
        Assert.False(closed!["connectionEstablished"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.BadRequest, (await fx.Api.GetAsync("health/tcp?ipAddress=nonsense&portNo=1")).StatusCode);

        var certificate = await fx.Api.GetFromJsonAsync<JsonObject>("health/certificate");
        Assert.True(certificate!["certificateValid"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(certificate["correlationId"]?.GetValue<string>()));

        // The Cloud program's address is used as the proxy for a request to this URL; a proxy on
        // an unused port gives false.
        var testUrl = new Uri("http://cloud.test/api/dp-client-public-api/v1/Health");
        Assert.True((await fx.ClientService.TestHttpProxyConnection(testUrl, new Uri(fx.CloudUrl), default)).Value);
        var deadProxy = new Uri($"http://127.0.0.1:{TestRun.FreePort()}");
        Assert.False((await fx.ClientService.TestHttpProxyConnection(testUrl, deadProxy, default)).Value);
    }

    [Fact]
    public async Task RuntimeInformation_reports_os_versions_and_public_key()
    {
        var os = await fx.Api.GetFromJsonAsync<JsonObject>("health/os");
        // The test expects the runner's operating system to be Linux.
        Assert.Equal("Linux", os!["type"]!.GetValue<string>());
        var runtime = await fx.Api.GetFromJsonAsync<JsonObject>("health/runtime");
        Assert.False(string.IsNullOrEmpty(runtime!["name"]?.GetValue<string>()));

        // After the public-key upload appears, the OS report must have been sent exactly once and
        // the version reports must name both components.
        await ClientApiFixture.WaitFor(async () => (await fx.CloudRequests("/v1/installationinfo/publickey")).Count > 0, 60);
        var osReport = (await fx.CloudRequests("/v1/serviceInfo/os")).Single()!["body"]!.GetValue<string>();
        Assert.Contains("Linux", osReport);
        var versions = (await fx.CloudRequests("/v1/serviceInfo/service")).Select(r => r!["body"]!.GetValue<string>()).ToList();
        // 1.4.2 is the version MainFixture wrote into the current directory.
        Assert.Contains(versions, v => v.Contains("\"LanvoTec\"") && v.Contains("1.4.2"));
        Assert.Contains(versions, v => v.Contains("\"Dependencies\""));
        Assert.Equal(HttpStatusCode.OK, (await fx.Api.GetAsync("InstallationInfo/publickey")).StatusCode);
    }

    [Fact]
    public async Task Encrypt_then_decrypt_gives_the_message_back_with_a_rotated_key()
    {
        using (var scope = fx.Services.CreateScope())
        {
            // OS information is stored in the installation before the rotation service runs.
            await scope.ServiceProvider.GetRequiredService<InstallationRepository>().UpdateRuntimeOsInformation("Linux", "test", "X64", "test");
        }
        // Built directly from 027's provider rather than taken from the hosted services, so the
        // test controls when it starts and stops.
        var rotation = ActivatorUtilities.CreateInstance<KeyRotationService>(fx.Services);
        await rotation.StartAsync(default);
        await ClientApiFixture.WaitFor(async () => (await fx.CloudRequests("/v1/installationinfo/RotatingPublicKey")).Count > 0);
        await rotation.StopAsync(default);
        Assert.Contains("MLKEM768", (await fx.CloudRequests("/v1/installationinfo/RotatingPublicKey"))[0]!["body"]!.GetValue<string>());

        // A fresh key is not rotated again before KeyRotationIntervalInDays has passed.
        var again = ActivatorUtilities.CreateInstance<KeyRotationService>(fx.Services);
        await again.StartAsync(default);
        // The second instance runs for two seconds, and one recorded upload afterwards shows that
        // it sent nothing.
        await Task.Delay(2000);
        await again.StopAsync(default);
        Assert.Single(await fx.CloudRequests("/v1/installationinfo/RotatingPublicKey"));

        var encrypted = await fx.ClientService.EncryptMessage(new MessageDto("ship secret"), default);
        Assert.DoesNotContain("ship secret", encrypted!.EncryptedMessage);
        var decrypted = await fx.ClientService.DecryptMessage(encrypted, default);
        Assert.Equal("ship secret", decrypted!.Message);

        // Sixty-four zero bytes, base64 encoded, are not a message 027 can decrypt, and the route
        // answers 400.
        var tampered = new EncryptedMessageDto(Convert.ToBase64String(new byte[64]));
        Assert.Equal(HttpStatusCode.BadRequest, (await fx.Api.PostAsJsonAsync("Cryptography/Decrypt", tampered)).StatusCode);
    }

    [Fact]
    public async Task Desktop_notification_reaches_the_desktop_client_and_the_poll_store()
    {
        await fx.WaitForLiveLink();
        Assert.True(await fx.ClientService.GetConnectionStatus(default));
        await using var desktop = await new ClientListener(fx.ApiUrl, "LanvoTec.DesktopNotification").Start();

        await fx.ClientService.PostDesktopNotification(new NotificationDto("Mail", "3 new messages"), default);

        var toast = await desktop.WaitFor<LanvoTecNotification>(n => n.Topic == "LanvoTec.DesktopNotification.Publish");
        Assert.Contains("3 new messages", toast.Message);
        // The notification is also kept for polling; after this read, another read of the topic
        // gets 204 No Content.
        var polled = await fx.ClientService.GetLiveLinkNotification("LanvoTec.DesktopNotification.Publish");
        Assert.Contains("3 new messages", polled!.Message);
        Assert.Equal(HttpStatusCode.NoContent, (await fx.Api.GetAsync("liveLinkNotification/LanvoTec.DesktopNotification.Publish")).StatusCode);
    }

    public class Status
    {
        public string State { get; set; }
    }

    [Fact]
    public async Task Services_report_status_and_version_through_008()
    {
        // A separate generic host acts as a service that reports to 027 through the typed client;
        // its content root holds a .version of 3.1.0.
        var contentRoot = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(contentRoot, ".version"), "3.1.0\n");
        using var program = Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(c => c.BaseAddress = new Uri(fx.ApiUrl));
            services.AddServiceStatusReporting<Status>("Test.Service");
            services.AddReportVersionToLanvoTecClient("Test.Service", contentRoot, typeof(ClientApiTests).Assembly);
        }).Build();
        await program.StartAsync();

        await program.Services.GetRequiredService<IServiceStatusService<Status>>().ReportServiceStatus(new Status { State = "Running" }, default);
        var reports = await fx.Api.GetFromJsonAsync<JsonArray>("service/status");
        var report = reports!.Single(r => r!["service"]!.GetValue<string>() == "Test.Service");
        // The stored report keeps the Status property name State as it was serialized.
        Assert.Equal("Running", report!["statusReport"]!["State"]!.GetValue<string>());

        // Version reporting happens after StartAsync without the test waiting on it, so the test
        // polls until 027 has the information.
        await ClientApiFixture.WaitFor(async () => (await fx.ClientService.GetServiceInformation("Test.Service", default)).IsSuccessful);
        Assert.Equal("3.1.0", (await fx.ClientService.GetServiceInformation("Test.Service", default)).Value.Version);
        Assert.Contains((await fx.CloudRequests("/v1/serviceInfo/service")), r => r!["body"]!.GetValue<string>().Contains("Test.Service"));
        // An unknown service gives a failed result whose Error is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await fx.ClientService.GetServiceInformation("No.Such.Service", default)).Error);
        await program.StopAsync();
    }

    [Fact]
    public async Task RetrieveLogs_uploads_the_client_logs_to_the_cloud()
    {
        await fx.WaitForLiveLink();
        // The window starts an hour ago and lasts two hours, so it covers the present.
        var request = new { ServiceName = "LanvoTec.Client", Start = DateTimeOffset.UtcNow.AddHours(-1), Length = TimeSpan.FromHours(2) };
        await fx.PushLiveLink("RetrieveLogs", System.Text.Json.JsonSerializer.Serialize(request));

        await ClientApiFixture.WaitFor(async () => (await fx.CloudRequests("clientLogs/publish")).Count > 0);
        // The request log holds the body as a JSON string, which is parsed again to read its
        // fields.
        var upload = JsonNode.Parse((await fx.CloudRequests("clientLogs/publish"))[0]!["body"]!.GetValue<string>())!;
        Assert.Equal("LanvoTec.Client", upload["serviceName"]!.GetValue<string>());
        Assert.NotEmpty(upload["logLines"]!.AsArray());
    }

    [Fact]
    public async Task ServiceControl_restarts_the_mapped_windows_services()
    {
        await fx.WaitForLiveLink();
        // Action 2 leads to a restart; only one of the two names maps to a Windows service, and
        // the other leaves no call.
        await fx.PushLiveLink("ClientAction.ServiceControl", "{\"ServiceNames\":[\"MidaTec.Client\",\"No.Such.Client\"],\"Action\":2}");

        await ClientApiFixture.WaitFor(() => Task.FromResult(fx.ServiceControl.Calls.Contains("Restart MidaTecClient")));
        // Single also shows that no other call was recorded; only this test pushes a
        // service-control message.
        Assert.Single(fx.ServiceControl.Calls);
    }

    [Fact]
    public async Task CarrierDetection_notices_add_change_and_delete_carriers()
    {
        await fx.WaitForLiveLink();
        var container = fx.Services.GetRequiredService<CarrierDetectionContainer>();
        var (configurationId, providerId) = (Guid.NewGuid(), Guid.NewGuid());

        // Created and Changed carry the full carrier JSON, and Changed moves the port from 1001 to
        // 1002.
        await fx.PushLiveLink("CarrierDetection.Created", System.Text.Json.JsonSerializer.Serialize(MainFixture.Carrier(configurationId, providerId, "4G", 1001)));
        await ClientApiFixture.WaitFor(() => Task.FromResult(container.Get(providerId)?.Port == 1001));

        await fx.PushLiveLink("CarrierDetection.Changed", System.Text.Json.JsonSerializer.Serialize(MainFixture.Carrier(configurationId, providerId, "4G", 1002)));
        await ClientApiFixture.WaitFor(() => Task.FromResult(container.Get(providerId)?.Port == 1002));

        // Deleted carries only the configuration id, which 027 has to map back to the provider
        // entry.
        await fx.PushLiveLink("CarrierDetection.Deleted", configurationId.ToString());
        await ClientApiFixture.WaitFor(() => Task.FromResult(container.Get(providerId) == null));
    }

    [Fact]
    public async Task InstallationChanged_renames_the_installation()
    {
        await fx.WaitForLiveLink();
        await fx.PushLiveLink("InstallationChanged", "{\"BlobStorageLocation\":\"/srv/blobs\",\"Name\":\"Ship Renamed\"}");

        // The rename is applied when the push is processed, so the name route is polled; the blob
        // location changes with the same message.
        await ClientApiFixture.WaitFor(async () => await fx.Api.GetStringAsync("InstallationInfo/name") == "Ship Renamed");
        Assert.Equal("/srv/blobs", await fx.ClientService.GetBlobStorageLocation());
    }

    [Fact]
    public async Task CarrierDetection_probes_carriers_from_the_installation_info()
    {
        await fx.WaitForLiveLink();
        // 027 reports the installation id the Cloud program returned at registration.
        Assert.Equal(fx.CloudInstallationId, await fx.ClientService.GetInstallationId(default));
        var container = fx.Services.GetRequiredService<CarrierDetectionContainer>();
        // The carrier MainFixture stored reaches the container through the installation info.
        await ClientApiFixture.WaitFor(() => Task.FromResult(container.Get(fx.CarrierProviderId) != null));
        await using var listener = await new ClientListener(fx.ApiUrl, "Carrier.Watcher").Start();

        // A separate detection service is started so that its probe, aimed at MainFixture's
        // loopback listener, runs under the test's control.
        var detection = ActivatorUtilities.CreateInstance<CarrierDetectionService>(fx.Services);
        await detection.StartAsync(default);
        var changed = await listener.WaitFor<LanvoTecCarrierChanged>(c => c.ProviderId == fx.CarrierProviderId);
        await detection.StopAsync(default);

        Assert.Equal("Sat One", changed.ProviderName);
        Assert.Contains(fx.CarrierProviderId, changed.ConfiguredProviders);
        // The detection report sent to the Cloud program must mention the provider id; it may
        // arrive after the change event, so it is polled.
        await ClientApiFixture.WaitFor(async () => (await fx.CloudRequests("CarrierDetectionReport")).Any(r => r!["body"]!.GetValue<string>().Contains(fx.CarrierProviderId.ToString())));
    }
}
