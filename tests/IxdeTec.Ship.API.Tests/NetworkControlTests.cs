using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.API.GatewaySpeed;
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using IxdeTec.Ship.Common.Sqlite;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class NetworkControlTests(ShipApiFixture fixture, NetworkControlStandIn networkControl) : IClassFixture<NetworkControlStandIn>
{
    /// <summary>
    /// Action routes append a colon verb to this prefix, as in "api/v1/NetworkControl/:Disable".
    /// </summary>
    private const string Api = "api/v1/NetworkControl/";
    private const string Mac = "02-00-7F-00-00-01";

    [Fact]
    public async Task EnableAndDisableNeedWritePermissionAndSetTheAutostartFlag()
    {
        // Admin is expected to pass the write check and crew to fail it. Both sign in through the
        // fixture, which asserts a 200 login.
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        try
        {
            // Reading the flag needs no write permission, so crew gets the value.
            Assert.True(await crew.GetFromJsonAsync<bool>(Api + "Enabled"));
            // The same crew client is refused the write with 403 and changes nothing.
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.PutAsync(Api + ":Disable", null)).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync(Api + ":Disable", null)).StatusCode);
            Assert.False(await admin.GetFromJsonAsync<bool>(Api + "Enabled"));
            // Disable is also persisted: the autostart column reads 0 afterwards.
            Assert.Equal(0, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>("SELECT DUA_PRAUTOSTART FROM DV_DUACORECONFIG")));
        }
        finally
        {
            // This runs in finally so the flag is back on even when an assertion above fails.
            // Later tests expect Network Control enabled.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync(Api + ":Enable", null)).StatusCode);
        }
        Assert.True(await admin.GetFromJsonAsync<bool>(Api + "Enabled"));
    }

    [Fact]
    public async Task GatewaysComeFromNetworkControlAndTheDatabaseAndAnOverrideIsSetAndCleared()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");

        // The seeded database has exactly one gateway. Assert.Single fails on zero or on several.
        var gateway = Assert.Single((await admin.GetFromJsonAsync<JsonArray>(Api + "Gateway"))!)!;
        Assert.Equal("127.0.0.1", gateway["gatewayIp"]!.GetValue<string>());
        Assert.Equal(Mac, gateway["gatewayMacAddress"]!.GetValue<string>());
        Assert.Equal("VSAT", gateway["name"]!.GetValue<string>());
        // Priority before any override. It becomes 1001001 once the override below is set.
        Assert.Equal(1001, gateway["priority"]!.GetValue<int>());

        // Switched off for an hour: refused while the equipment allows no override.
        var body = new { carrierVesselId = 7000000001, approved = false, overridden = true, overrideDuration = 60 };
        // While VEQ_FAILOVEROVERRIDE is 0 the override request is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync(Api + $"Gateway/{Mac}/Ip/127.0.0.1", body)).StatusCode);
        // There is no WHERE clause, so every equipment row allows overrides until the finally
        // block sets them back to 0.
        await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELEQUIPMENT SET VEQ_FAILOVEROVERRIDE = 1"));
        try
        {
            // Network Control's own approval follows.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + $"Gateway/{Mac}/Ip/127.0.0.1", body)).StatusCode);
            gateway = Assert.Single((await admin.GetFromJsonAsync<JsonArray>(Api + "Gateway"))!)!;
            Assert.False(gateway["approved"]!.GetValue<bool>());
            Assert.True(gateway["overridden"]!.GetValue<bool>());
            // The override shows in the listing as approved false, overridden true and a changed
            // priority.
            Assert.Equal(1001001, gateway["priority"]!.GetValue<int>());
            Assert.Contains($"127.0.0.1,{Mac},0,7000000001,VSAT", await NetworkControlStandIn.Send("ListGateways"));
        }
        finally
        {
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Api + "Gateway/Ip/127.0.0.1/Override")).StatusCode);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELEQUIPMENT SET VEQ_FAILOVEROVERRIDE = 0"));
        }
        // Cleared: back to the equipment's initial state (online) in Network Control.
        gateway = Assert.Single((await admin.GetFromJsonAsync<JsonArray>(Api + "Gateway"))!)!;
        // Comparing against true passes whether overridden is false, null or missing from the
        // JSON.
        Assert.NotEqual(true, gateway["overridden"]?.GetValue<bool?>());
        Assert.Contains($"127.0.0.1,{Mac},1,7000000001,VSAT", await NetworkControlStandIn.Send("ListGateways"));

        // With sixty more gateways Network Control's list is longer than one read, and every gateway is still listed.
        await ShipApiFixture.Database(db => db.ExecuteAsync("""
            INSERT INTO DV_VESSELEQUIPMENT (VEQ_VESSELEQUIPMENTID, VES_VESSELID, CAT_CARRIERID, MDV_MODEMVESSELID, VEQ_DESCRIPTION, VEQ_EQUIPMENTIP,
                VEQ_GATEWAYIP, VEQ_ROWSTATUS, VEQ_COMTIMEOUT, VEQ_FAILOVERINITASONLINE, VEQ_FAILOVERAUTOTEST, VEQ_FAILOVEROVERRIDE)
            SELECT 7100000000 + g, 7, 1, 7000000001, 'Gateway ' || g, '10.2.0.' || g, '10.1.0.' || g, 0, 60, 1, 0, 0 FROM generate_series(1, 60) g;
            INSERT INTO DV_CARRIERVESSELCONF (CVC_CARRIERVESSELID, VEQ_VESSELEQUIPMENTID, CVC_DESCRIPTION, CVC_PRIORITY, CVC_ROWSTATUS, CVC_SERVICE,
                CVC_SKIP, CVC_ENABLEPING, CVC_SCHEDULINGALLOWED, CVC_SECUREACTIVATED, CVC_WEB4SEALOWPRIBW, CVC_WEB4SEAMEDIUMPRIBW, CVC_WEB4SEAHIGHPRIBW)
            SELECT 7100000000 + g, 7100000000 + g, 'Gateway ' || g, 10 + g, 0, 8, 0, 1, 1, 1, 256, 512, 1024 FROM generate_series(1, 60) g
            """));
        // The 60 inserted rows have ids 7100000001 to 7100000060. That gives 61 gateways together
        // with the seeded one.
        try
        {
            Assert.StartsWith("OK", await NetworkControlStandIn.Send("RefreshFromDb"));
            Assert.Equal(61, (await admin.GetFromJsonAsync<JsonArray>(Api + "Gateway"))!.Count);
        }
        finally
        {
            // Deleting ids above 7100000000 removes only the inserted rows and keeps the seeded
            // 7000000001 rows.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "DELETE FROM DV_CARRIERVESSELCONF WHERE CVC_CARRIERVESSELID > 7100000000; DELETE FROM DV_VESSELEQUIPMENT WHERE VEQ_VESSELEQUIPMENTID > 7100000000"));
            await NetworkControlStandIn.Send("RefreshFromDb");
        }
    }

    [Fact]
    public async Task GatewayWorkerTestsEachGatewayPushesTheChangeToTheFailoverGroupAndAuditsItToTheCloud()
    {
        // The cookie container is shared with the hub connection below, so the SignalR connection
        // carries the login cookie.
        var cookies = new CookieContainer();
        var rest = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(fixture.RestUrl) };
        (await rest.PostAsJsonAsync("api/v1/Authentication/Login", new { username = "admin@ship.example", password = "Admin123!" })).EnsureSuccessStatusCode();
        await using var hub = new HubConnectionBuilder().WithUrl(fixture.RestUrl + "api/notificationHub", o => o.Cookies = cookies).Build();
        // RunContinuationsAsynchronously keeps the awaiting test code off the hub's callback
        // thread. TrySetResult keeps only the first push, so later pushes are ignored.
        var pushed = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<JsonElement>("GatewayStateChanged", g => pushed.TrySetResult(g));
        await hub.StartAsync();
        // The group is joined before the state is made unknown, so the first change the worker
        // pushes reaches this connection.
        await hub.InvokeAsync("JoinNcFailoverGroup");

        // The gateway's last known state is unknown, and the equipment asks for automatic tests.
        using (var scope = fixture.Services.CreateScope())
        {
            // The state is written with no online value, so the worker sees the last known state
            // as unknown and reports a change.
            await scope.ServiceProvider.GetRequiredService<INCGatewayStateRepository>()
                .Update(new GatewayState { GatewayIp = "127.0.0.1", GatewayMacAddress = Mac, Override = false });
        }
        // Automatic tests are enabled on every equipment row, and the finally block sets them back
        // to 0.
        await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELEQUIPMENT SET VEQ_FAILOVERAUTOTEST = 1"));
        try
        {
            // Tested through a test route locked in Network Control, pinging NetworkControl:Ping:IP (127.0.0.1).
            var gateway = Assert.Single((await pushed.Task.WaitAsync(TimeSpan.FromSeconds(60))).EnumerateArray());
            Assert.Equal("127.0.0.1", gateway.GetProperty("gatewayIp").GetString());
            // The online value itself is not asserted, since it depends on the ping. It is only
            // compared with what the cloud received.
            var online = gateway.GetProperty("online").GetBoolean();

            // The change goes to the cloud as a gateway connection audit event.
            JsonNode status = null;
            await ShipApiFixture.WaitFor(async () => (status = (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/nc/connectionStatus"))!
                .LastOrDefault(s => s!["CarrierVesselId"]!.GetValue<long>() == 7000000001)) != null, 60);
            Assert.Equal(online, status!["IsOnline"]!.GetValue<bool>());
        }
        finally
        {
            // Turning automatic tests off again stops further pushes and audit events for later
            // tests.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELEQUIPMENT SET VEQ_FAILOVERAUTOTEST = 0"));
        }
    }

    [Fact]
    public async Task ConfigurationNotificationFetchesTheClientConfigurationFromTheCloud()
    {
        await fixture.Cloud.PutAsync("stub/nc/clientConfiguration",
            new StringContent("""{"liveTrafficConfiguration":{"enabled":true,"reportingIntervalMin":5}}"""));
        // Waits up to 60 seconds until 027 reports its LiveLink notification as true, so the
        // notification below is not sent too early.
        await ShipApiFixture.WaitFor(async () => await fixture.Client.GetFromJsonAsync<bool>("liveLinkNotification"), 60);
        var before = (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=Installation/ClientConfiguration"))!.Count;

        // The cloud tells the ship over LiveLink; 027 passes it on to the ship API.
        await fixture.Cloud.PostAsJsonAsync("stub/livelink/notify", new
        {
            topic = "NetworkControl.Config", message = "{}", serviceNames = new[] { "GarratoIxdeTecShipApi.Client" }
        });
        // Passes once at least one more ClientConfiguration request arrives than before the
        // notification.
        await ShipApiFixture.WaitFor(async () =>
            (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=Installation/ClientConfiguration"))!.Count > before);
    }

    [Fact]
    public async Task GatewaySpeedsFromNetworkControlAreTrackedAndTheirPeaksSavedAndAMalformedDatagramIsSkipped()
    {
        // The listener port is read from the OS rather than assumed.
        var port = ListenerPort();
        var tracker = fixture.Services.GetRequiredService<IGatewaySpeedTracker>();

        // SendSpeeds takes a target address and records of "carrierVesselId,download,upload"
        // separated by semicolons. Here it sends 900/300 for 7000000001 and 100/50 for 7000000002.
        Assert.StartsWith("OK SendSpeeds", await NetworkControlStandIn.Send($"SendSpeeds 127.0.0.1:{port} 7000000001,900,300;7000000002,100,50"));
        // Waits on the second record and then checks the first one, both from the same datagram.
        await ShipApiFixture.WaitFor(() => Task.FromResult(tracker.GetCurrentSpeed(7000000002)?.DownloadSpeedKbps == 100));
        Assert.Equal(900, tracker.GetCurrentSpeed(7000000001)!.DownloadSpeedKbps);

        // One bad record fails the whole datagram; the next one counts again.
        await NetworkControlStandIn.Send($"SendSpeeds 127.0.0.1:{port} 7000000001,5000,5000;7000000002,fast,50");
        await NetworkControlStandIn.Send($"SendSpeeds 127.0.0.1:{port} 7000000001,1200,200");
        await ShipApiFixture.WaitFor(() => Task.FromResult(tracker.GetCurrentSpeed(7000000001)?.DownloadSpeedKbps == 1200));
        // The peak download of 1200 comes from the third datagram, which beats 900.
        Assert.Equal(1200, tracker.GetPeakSpeed(7000000001)!.PeakDownloadSpeedKbps);
        // The peak upload stays at 300 from the first datagram: 200 is lower and the skipped 5000
        // never counted.
        Assert.Equal(300, tracker.GetPeakSpeed(7000000001)!.PeakUploadSpeedKbps);

        // Saved as the cleanup service saves them, and read back as on the next start.
        var persistence = fixture.Services.GetRequiredService<GatewaySpeedPersistenceService>();
        // The file is written into the fixture's DataDir, which is deleted when the fixture is
        // disposed.
        await persistence.SavePeaksAsync(tracker.GetAllPeakSpeeds(), CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(fixture.DataDir, "GatewaySpeedPeaks.json")));
        // Loading returns a dictionary keyed by carrier vessel id. The saved peak reads back as
        // 1200.
        Assert.Equal(1200, (await persistence.LoadPeaksAsync(CancellationToken.None))[7000000001].PeakDownloadSpeedKbps);
    }

    /// <summary>The UDP port the ship API's gateway-speed listener bound on 127.0.0.1 in this process
    /// (4560 unless another program holds it).</summary>
    private static int ListenerPort()
    {
        // Collects the inode numbers of this process's sockets. A link target such as
        // "socket:[12345]" becomes "12345" by dropping the 8-character prefix and the closing
        // bracket.
        var inodes = Directory.GetFiles("/proc/self/fd").Select(f => new FileInfo(f).LinkTarget ?? "")
            .Where(t => t.StartsWith("socket:[")).Select(t => t[8..^1]).ToHashSet();
        return File.ReadLines("/proc/self/net/udp").Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f[1].StartsWith("0100007F:") && inodes.Contains(f[9]))
            .Select(f => int.Parse(f[1][9..], NumberStyles.HexNumber))
            .Single();
    }
}
