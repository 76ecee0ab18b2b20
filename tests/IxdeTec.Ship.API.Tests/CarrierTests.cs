/*
 * Checks carrier queries and edits through REST and gRPC on the shared ship API fixture. Several
 * cases depend on whether Network Control is enabled in the database. NetworkControl switches that
 * setting and its host address, and every test that changes it or other seeded rows restores them
 * in a finally block. The second class adds routes to the database and sends commands through
 * NetworkControlStandIn to control which gateway is approved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using IxdeTec.Client.Carrier;
using IxdeTec.Client.GarratoHost;

namespace IxdeTec.Ship.API.Tests;

/// <summary>Carriers over REST (api/v1/Carrier) and gRPC (Carrier, GarratoHost, as 014 calls them).</summary>
[Collection(nameof(ShipApiCollection))]
public class CarrierTests(ShipApiFixture fixture)
{
    /// <summary>Network Control on or off and its host; the seed has it on at 127.0.0.1.</summary>
    public static Task NetworkControl(bool enabled, string ip = "127.0.0.1") => ShipApiFixture.Database(db => db.ExecuteAsync(
        "UPDATE DV_DUACORECONFIG SET DUA_PRAUTOSTART = :enabled, DUA_DUACOREIPADR = :ip", new { enabled = enabled ? 1 : 0, ip }));

    [Fact]
    public async Task CarrierListsFilterAndNeedConnectionManagement()
    {
        await CommunicationTests.Reset();
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");

        var carriers = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier");
        // The listing order matters: VSAT first, then Iridium.
        Assert.Equal(["VSAT", "Iridium"], carriers!.Select(c => c!["carrier"]!.GetValue<string>()));
        var vsat = carriers[0]!;
        Assert.Equal(7000000001, vsat["id"]!.GetValue<long>());
        Assert.True(vsat["tlsEnabled"]!.GetValue<bool>());
        Assert.Equal("127.0.0.2", vsat["equipmentIp"]!.GetValue<string>());
        Assert.Equal(1024, vsat["throttleHighKbps"]!.GetValue<long>());
        // The PartOfLcr filter leaves only Iridium.
        var lcr = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier?PartOfLcr=true");
        Assert.Equal(7000000002, Assert.Single(lcr!)!["id"]!.GetValue<long>());

        var available = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier/Available");
        Assert.Equal(2, available!.Count);
        var ip = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier/ListIpCarriers");
        Assert.Equal("VSAT", Assert.Single(ip!)!["name"]!.GetValue<string>());
        var modems = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier/Modem");
        // Modem ports are listed in this order.
        Assert.Equal([4600, 4601], modems!.Select(m => m!["ipPort"]!.GetValue<int>()));
        var hosts = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier/GarratoHost");
        Assert.Equal(4590, Assert.Single(hosts!)!["port"]!.GetValue<int>());

        // The crew member may see the available carriers, not the configuration.
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        // The crew member can read the available carriers but is Forbidden from the configuration
        // routes.
        Assert.Equal(HttpStatusCode.OK, (await crew.GetAsync("api/v1/Carrier/Available")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Carrier")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Carrier/Modem")).StatusCode);
    }

    [Fact]
    public async Task CurrentCarrierIsTheDefaultWithoutNetworkControlAndAnErrorWhenItIsUnreachable()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        // A gRPC client on the fixture channel is used alongside REST for the same queries.
        var carrier = new Carrier.CarrierClient(fixture.Channel);
        try
        {
            // With Network Control off, the current carrier is the vessel's default (VSAT) for any
            // destination.
            await NetworkControl(false);
            var current = await admin.GetFromJsonAsync<JsonObject>("api/v1/Carrier/CurrentCarrier?destinationIp=192.0.2.10");
            Assert.Equal("VSAT", current!["carrier"]!.GetValue<string>());
            Assert.Equal(7000000001, await admin.GetFromJsonAsync<long>("api/v1/Carrier/CurrentCarrierId?destinationIp=192.0.2.10"));
            // "192.0.2" is not a full IPv4 address, so REST answers BadRequest, and gRPC answers
            // InvalidArgument for a similar input.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("api/v1/Carrier/CurrentCarrierId?destinationIp=192.0.2")).StatusCode);

            var reply = await carrier.GetCurrentCarrierAsync(new GetCurrentCarrierRequest { DestinationIp = "192.0.2.10" });
            Assert.Equal(7000000001UL, reply.CarrierId);
            Assert.Equal(1, reply.CarrierPriority);
            var invalid = await Assert.ThrowsAsync<RpcException>(() =>
                carrier.GetCurrentCarrierAsync(new GetCurrentCarrierRequest { DestinationIp = "not-an-ip" }).ResponseAsync);
            Assert.Equal(StatusCode.InvalidArgument, invalid.StatusCode);

            // The default carrier gone: not found.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSEL SET VES_DEFAULTCARRIERVESSELID = NULL"));
            // With no default carrier set, the lookup answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/v1/Carrier/CurrentCarrierId?destinationIp=192.0.2.10")).StatusCode);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSEL SET VES_DEFAULTCARRIERVESSELID = 7000000001"));

            // Network Control on but not answering (nothing listens on 127.0.0.9).
            await NetworkControl(true, "127.0.0.9");
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/v1/Carrier/CurrentCarrierId?destinationIp=192.0.2.10")).StatusCode);
            var unavailable = await Assert.ThrowsAsync<RpcException>(() =>
                carrier.GetCurrentCarrierAsync(new GetCurrentCarrierRequest { DestinationIp = "192.0.2.10" }).ResponseAsync);
            Assert.Equal(StatusCode.Unavailable, unavailable.StatusCode);
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSEL SET VES_DEFAULTCARRIERVESSELID = 7000000001"));
            await NetworkControl(true);
        }
    }

    [Fact]
    public async Task GarratoHostsStreamAndCarrierEditWritesTheTlsPair()
    {
        var hosts = new GarratoHost.GarratoHostClient(fixture.Channel).ListGarratoHosts(new Empty());
        // ListGarratoHosts is a server stream, read to the end; the seed has exactly one host.
        var all = await hosts.ResponseStream.ReadAllAsync().ToListAsync();
        var host = Assert.Single(all);
        Assert.Equal(("127.0.0.1", 4590, true), (host.Ip, host.Port, host.Tls));

        // The seeded Iridium as seed.sql has it (plain pair, no TLS).
        await ShipApiFixture.Database(db => db.ExecuteAsync(@"
            UPDATE DV_CARRIERVESSELCONF SET CVC_SECUREACTIVATED = 0 WHERE CVC_CARRIERVESSELID = 7000000002;
            UPDATE DV_MODEMVESSEL SET MDV_IPHOSTNAMESECURE = NULL, MDV_IPPORTSECURE = NULL WHERE MDV_MODEMVESSELID = 7000000002;
            UPDATE DV_VESSELEQUIPMENT SET VEQ_EQUIPMENTIP = '127.0.0.3' WHERE VEQ_VESSELEQUIPMENTID = 7000000002"));
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        // Before the edit, only VSAT is listed as TLS-enabled.
        Assert.Equal(7000000001, (await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier?TlsEnabled=true"))!.Single()!["id"]!.GetValue<long>());
        // Turning TLS on with a hostname and port must store those as the carrier's TLS pair,
        // which the TlsEnabled listing then shows together with the new equipment IP.
        var edit = await admin.PutAsJsonAsync("api/v1/Carrier/7000000002/:Edit",
            new { tlsEnabled = true, hostname = "iridium.test.example", port = 4443, gatewayIp = "127.0.0.1", equipmentIp = "127.0.0.4" });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        var carriers = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier?TlsEnabled=true");
        var iridium = carriers!.Single(c => c!["id"]!.GetValue<long>() == 7000000002)!;
        Assert.Equal(("iridium.test.example", 4443, "127.0.0.4"),
            (iridium["hostname"]!.GetValue<string>(), iridium["port"]!.GetValue<int>(), iridium["equipmentIp"]!.GetValue<string>()));
        // Editing an unknown carrier id answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("api/v1/Carrier/7000000999/:Edit",
            new { tlsEnabled = true, hostname = "x", port = 1 })).StatusCode);
    }
}

/// <summary>The current carrier as Network Control (the stand-in) routes a destination.</summary>
[Collection(nameof(ShipApiCollection))]
public class CurrentCarrierNetworkControlTests(ShipApiFixture fixture) : IClassFixture<NetworkControlStandIn>
{
    [Fact]
    public async Task FirstRouteToTheDestinationWithAnApprovedGatewayWins()
    {
        var carrier = new Carrier.CarrierClient(fixture.Channel);
        // Local helper that returns only the carrier id chosen for a destination over gRPC.
        async Task<ulong> Current(string destination) =>
            (await carrier.GetCurrentCarrierAsync(new GetCurrentCarrierRequest { DestinationIp = destination })).CarrierId;
        try
        {
            await CarrierTests.NetworkControl(true);
            // Iridium routes 192.0.2.0/24 first, but Network Control lists no gateway of it (both share 127.0.0.1).
            await ShipApiFixture.Database(db => db.ExecuteAsync(@"
                INSERT INTO DV_DUACORETUNNEL (DCT_DUACORETUNNELID, DUA_DUACOREID, CVC_CARRIERVESSELID, DCT_DESCRIPTION, DCT_TUNNELRANK,
                    DCT_ROWSTATUS, DCT_DESTNETMASK, DCT_BLOCK)
                VALUES (7000009001, 7000000001, 7000000002, 'Test route', 1, 0, '192.0.2.0/24', 0)"));
            // Although the route listed first sends the destination to Iridium, VSAT is returned
            // because no gateway of Iridium is approved.
            Assert.Equal(7000000001UL, await Current("192.0.2.10"));

            // Its own gateway approved: 192.0.2.10 goes through Iridium, anything else through the VSAT default route.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_VESSELEQUIPMENT SET VEQ_GATEWAYIP = '127.0.0.11' WHERE VEQ_VESSELEQUIPMENTID = 7000000002"));
            // RefreshFromDb makes Network Control reload the changed gateway IP from the database
            // before the next lookups.
            Assert.StartsWith("OK", await NetworkControlStandIn.Send("RefreshFromDb"));
            Assert.Equal(7000000002UL, await Current("192.0.2.10"));
            Assert.Equal(7000000001UL, await Current("198.51.100.1"));

            // Withdrawn by Network Control: back to the VSAT.
            Assert.StartsWith("OK", await NetworkControlStandIn.Send("SetGateway 0 127.0.0.11"));
            // With Iridium's gateway withdrawn, the same destination falls back to VSAT.
            Assert.Equal(7000000001UL, await Current("192.0.2.10"));
        }
        finally
        {
            // Removes the added route and puts back the seeded gateway IP.
            await ShipApiFixture.Database(db => db.ExecuteAsync(@"
                DELETE FROM DV_DUACORETUNNEL WHERE DCT_DUACORETUNNELID = 7000009001;
                UPDATE DV_VESSELEQUIPMENT SET VEQ_GATEWAYIP = '127.0.0.1' WHERE VEQ_VESSELEQUIPMENTID = 7000000002"));
            // Sends RefreshFromDb again so that Network Control's view matches the restored
            // database.
            await NetworkControlStandIn.Send("RefreshFromDb");
        }
    }
}
