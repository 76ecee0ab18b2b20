/*
 * Sends manual connect, LCR connect and export requests as the administrator. It then reads the
 * requests the service manager recorded, through the fixture's ServiceManager client. The last
 * four recorded entries are matched in call order: connect, LCR connect, the export with mails and
 * the refused export without mails. The 404 for an unknown carrier is expected to add no entry.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>Manual connect (api/v1/ManualConnect) through the service manager stand-in.</summary>
[Collection(nameof(ShipApiCollection))]
public class ManualConnectTests(ShipApiFixture fixture)
{
    [Fact]
    public async Task ConnectLcrAndExportReachTheServiceManager()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");

        var connect = await admin.PutAsync("api/v1/ManualConnect/Connect?carrierVesselId=7000000002", null);
        Assert.Equal(HttpStatusCode.OK, connect.StatusCode);
        Assert.True(await connect.Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await admin.PutAsync("api/v1/ManualConnect/ConnectLcr", null)).Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await admin.PutAsync("api/v1/ManualConnect/Export?carrierVesselId=7000000001&mailIds=11&mailIds=12", null))
            .Content.ReadFromJsonAsync<bool>());
        // An export without mails is refused by the service manager; an unknown carrier never reaches it.
        Assert.False(await (await admin.PutAsync("api/v1/ManualConnect/Export?carrierVesselId=7000000001", null)).Content.ReadFromJsonAsync<bool>());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync("api/v1/ManualConnect/Connect?carrierVesselId=7000000999", null)).StatusCode);

        var sent = (await fixture.ServiceManager.GetFromJsonAsync<JsonArray>("stub/requests"))!.TakeLast(4).ToArray();
        // The connect request carries method 0, the carrier vessel id, its carrier name and the id
        // of the signed-in user.
        Assert.Equal((0, 7000000002, "Iridium", 7000000001),
            (sent[0]!["method"]!.GetValue<int>(), sent[0]!["carrierVesselId"]!.GetValue<long>(),
             sent[0]!["carrierName"]!.GetValue<string>(), sent[0]!["userId"]!.GetValue<long>()));
        // LCR connect is recorded with method 1.
        Assert.Equal(1, sent[1]!["method"]!.GetValue<int>());
        // The mail ids of the export arrive in the order they were given in the query string.
        Assert.Equal([11L, 12L], sent[2]!["mailIds"]!.AsArray().Select(m => m!.GetValue<long>()));

        // The crew member may not connect; instant mode reads the ship's transmission protocol.
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.PutAsync("api/v1/ManualConnect/ConnectLcr", null)).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonObject>("api/v1/ManualConnect/InstantMode"))!["turnedOn"]!.GetValue<bool>());
    }
}
