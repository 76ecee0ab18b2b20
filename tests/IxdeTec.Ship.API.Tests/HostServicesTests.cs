/*
 * Exercises the running ship API host that the collection fixture shares. The notification hub
 * refuses anonymous clients and delivers group messages to a signed-in one. Swagger serves its
 * document without CORS headers for a foreign origin. The UDP worker stays running when its port
 * is occupied. The service reports its version and uploads its logs on a LiveLink request. The
 * cache provider applies its sliding expiration. The hub and cache tests take services from the
 * host's DI container to drive the server side directly, while the others work only through HTTP
 * clients built from the fixture.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxdeTec.Ship.API.Background;
using IxdeTec.Ship.API.Hubs;
using IxdeTec.Ship.Application;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class HostServicesTests(ShipApiFixture fixture)
{
    [Fact]
    public async Task NotificationHubTakesSignedInClientsIntoTheFailoverGroup()
    {
        var anonymous = new HubConnectionBuilder().WithUrl(fixture.RestUrl + "api/notificationHub").Build();
        // Without the login cookie the negotiate request fails, and the HttpRequestException
        // carries the 401 status of that response.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.StartAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        var cookies = new CookieContainer();
        // The one cookie container is shared with the hub connection below, so the cookie set by
        // Login goes with the hub's negotiate and transport requests.
        var rest = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(fixture.RestUrl) };
        (await rest.PostAsJsonAsync("api/v1/Authentication/Login", new { username = "captain@ship.example", password = "Captain123!" }))
            .EnsureSuccessStatusCode();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(fixture.RestUrl + "api/notificationHub", o => o.Cookies = cookies)
            .Build();
        var received = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first delivery and ignores any later ones instead of
        // throwing.
        hub.On<JsonElement>("GatewayStateChanged", g => received.TrySetResult(g.GetRawText()));
        await hub.StartAsync();
        // The group join has to happen after StartAsync and before the server-side send, or the
        // message reaches no connection and the wait times out.
        await hub.InvokeAsync("JoinNcFailoverGroup");

        // The group name is the enum value's string; the test passes only if it matches the group
        // the hub method joins.
        await fixture.Services.GetRequiredService<IHubContext<NotificationHub>>()
            .Clients.Group(NotificationHub.NotificationGroup.NcFailover.ToString()).SendAsync("GatewayStateChanged", new { Ip = "10.0.0.1" });
        // WaitAsync bounds the wait to ten seconds, so a missed delivery fails the test instead of
        // hanging it.
        Assert.Contains("10.0.0.1", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task SwaggerServesTheDocumentedApi()
    {
        var anonymous = fixture.Rest();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("swagger/index.html")).StatusCode);
        var document = (await anonymous.GetFromJsonAsync<JsonObject>("swagger/v1/swagger.json"))!;
        Assert.Equal("Garrato IxdeTec Ship API", document["info"]!["title"]!.GetValue<string>());
        Assert.NotNull(document["paths"]!["/api/v1/Authentication/Login"]);
        Assert.Contains("Gets ship name.", document.ToJsonString());

        // A page on another site that calls in is not let read the answer.
        var crossSite = new HttpRequestMessage(HttpMethod.Get, "swagger/v1/swagger.json") { Headers = { { "Origin", "http://elsewhere.example" } } };
        // Only the absence of Access-Control-Allow-Origin is asserted; the status of the
        // cross-site request is not checked.
        Assert.False((await anonymous.SendAsync(crossSite)).Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task ServiceManagerWorkerKeepsPollingWhileItsPortIsTaken()
    {
        // Another program holds the service manager's UDP port, so the listener cannot bind it.
        UdpClient holder = null;
        // If something else already holds the port, the SocketException is swallowed and holder
        // stays null. A using on null disposes nothing, so the port is occupied during the test
        // either way.
        try { holder = new UdpClient(new IPEndPoint(IPAddress.Any, ServiceConstants.ServiceManagerUdpPortNumber)); }
        catch (SocketException) { }
        using var held = holder;
        var worker = new ServiceManagerUdpWorker(fixture.Services, NullLogger<ServiceManagerUdpWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        await Task.Delay(500);
        // ExecuteTask is the task BackgroundService got from ExecuteAsync; if it had completed
        // within half a second, the bind failure would have ended the worker's loop.
        Assert.False(worker.ExecuteTask!.IsCompleted);
        await worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task VersionIsReportedToTheLanvoTecClientAndLogsArePushedOnRequest()
    {
        // Polls until the service has registered itself, then reads the same endpoint again for
        // its content.
        await ShipApiFixture.WaitFor(async () =>
            (await fixture.Client.GetAsync("service/info/GarratoIxdeTecShipApi")).IsSuccessStatusCode);
        var info = (await fixture.Client.GetFromJsonAsync<JsonObject>("service/info/GarratoIxdeTecShipApi"))!;
        Assert.Equal("9.8.7", info["version"]!.GetValue<string>());

        // The cloud asks for the ship API's logs over LiveLink; 027 passes it on over /clientLink.
        await ShipApiFixture.WaitFor(async () => await fixture.Client.GetFromJsonAsync<bool>("liveLinkNotification"), 60);
        var request = new { ServiceName = "GarratoIxdeTecShipApi", Start = DateTimeOffset.UtcNow.AddHours(-1), Length = TimeSpan.FromHours(2) };
        JsonNode upload = null;
        // The notify is sent again on each round, so a push made before the ship API listens is
        // retried. Each round waits a second and then scans every recorded upload for log lines
        // that mention GatewaySpeedUdpListener.
        await ShipApiFixture.WaitFor(async () =>
        {
            await fixture.Cloud.PostAsJsonAsync("stub/livelink/notify", new
            {
                topic = "RetrieveLogs", message = JsonSerializer.Serialize(request), serviceNames = new[] { "GarratoIxdeTecShipApi.Client" }
            });
            await Task.Delay(1000);
            var uploads = (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=clientLogs/publish"))!;
            upload = uploads.Select(u => JsonNode.Parse(u!["body"]!.GetValue<string>()))
                .FirstOrDefault(u => u!["logLines"]!.AsArray().Any(l => l!.GetValue<string>().Contains("GatewaySpeedUdpListener")));
            return upload != null;
        }, 60);
        Assert.Equal("GarratoIxdeTecShipApi", upload!["serviceName"]!.GetValue<string>());
    }

    [Fact]
    public async Task CachedLiveConnectionExpiresAsShipApiCacheOptionsSay()
    {
        var clock = new TestClock();
        // MemoryCache reads time from the supplied ISystemClock, so advancing TestClock moves
        // cache time without waiting.
        using var cache = new MemoryCache(new MemoryCacheOptions { Clock = clock });
        var provider = new ShipApiCacheProvider(cache, fixture.Services, NullLogger<ShipApiCacheProvider>.Instance,
            Options.Create(new ShipApiCacheOptions { SlidingExpiration = TimeSpan.FromMinutes(5) }));

        provider.SetLiveConnection(new LiveConnectionDto());
        // Worked example: the read at minute 4 is inside the 5-minute window and also counts as an
        // access, so the window now runs to minute 9. The further 6 minutes reach minute 10,
        // outside it.
        clock.UtcNow += TimeSpan.FromMinutes(4);
        Assert.True(cache.TryGetValue(nameof(LiveConnectionDto), out _));
        clock.UtcNow += TimeSpan.FromMinutes(6);
        Assert.False(cache.TryGetValue(nameof(LiveConnectionDto), out _));
    }

    private class TestClock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }
}
