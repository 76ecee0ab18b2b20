/*
 * Tests the connection endpoints: history paging, the mails tied to each connection, the last and
 * next connection, the cloud scheduling settings and the edit of a connection method.
 * Connections(false) deletes the three test connections and their mails, empties the whole vessel
 * schedule, restores modem 7000000002's host and port and clears the vessel's scheduling method
 * and interval; Connections(true) does the same and then inserts three connections, two inbound
 * mails on the first and one outbound mail on the second. Each test calls it before its work and
 * again with false in a finally, so the shared database goes back to the same state even after a
 * failed assertion.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>Connections (api/v1/Connection): settings, history and the mails of each connection.</summary>
[Collection(nameof(ShipApiCollection))]
public class ConnectionTests(ShipApiFixture fixture)
{
    /// <summary>Three connections on 2 Jan 2020 (the last one failed), with mails; removed again after the run.</summary>
    private static Task Connections(bool make) => ShipApiFixture.Database(db => db.ExecuteAsync(@"
        DELETE FROM DV_CONNECTION WHERE CON_CONNECTIONID BETWEEN 7000009001 AND 7000009003;
        DELETE FROM DV_INBOUNDMAIL WHERE IBM_INBOUNDMAILID BETWEEN 7000009001 AND 7000009003;
        DELETE FROM DV_OUTBOUNDMAIL WHERE OBM_OUTBOUNDMAILID BETWEEN 7000009001 AND 7000009003;
        DELETE FROM DV_VESSELSCHEDULE;
        UPDATE DV_MODEMVESSEL SET MDV_IPHOSTNAME = '127.0.0.1', MDV_IPPORT = 4601 WHERE MDV_MODEMVESSELID = 7000000002;
        UPDATE DV_VESSEL SET VES_SCHEDULINGMETHOD = NULL, VES_CONNECTINTERVAL = NULL, VES_USETRANSMISSIONPROTOCOL = 1" + (make ? @";
        INSERT INTO DV_CONNECTION (CON_CONNECTIONID, VES_VESSELID, CVC_CARRIERVESSELID, CON_STATUS, CON_STARTTIME, CON_ENDTIME, CON_DEVICEERROR)
        VALUES (7000009001, 7, 7000000001, 1, TIMESTAMP '2020-01-02 08:00:00', TIMESTAMP '2020-01-02 08:02:00', 0),
               (7000009002, 7, 7000000002, 1, TIMESTAMP '2020-01-02 12:00:00', TIMESTAMP '2020-01-02 12:00:30', 0),
               (7000009003, 7, 7000000001, 0, TIMESTAMP '2020-01-02 16:00:00', TIMESTAMP '2020-01-02 16:00:10', 1);
        INSERT INTO DV_INBOUNDMAIL (IBM_INBOUNDMAILID, VES_VESSELID, IBM_FROM, IBM_TO, IBM_SUBJECT, IBM_TIME, IBM_STATUS, IBM_COMPSIZE, CON_CONNECTIONID)
        VALUES (7000009001, 7, 'office@shore.example', 'captain@ship.example', 'Orders 1', TIMESTAMP '2020-01-02 08:01:00', 5, 1000, 7000009001),
               (7000009002, 7, 'office@shore.example', 'captain@ship.example', 'Orders 2', TIMESTAMP '2020-01-02 08:01:30', 5, 500, 7000009001);
        INSERT INTO DV_OUTBOUNDMAIL (OBM_OUTBOUNDMAILID, VES_VESSELID, USR_USERID, OBM_FROM, OBM_TO, OBM_SUBJECT, OBM_TIME, OBM_STATUS, OBM_PRIORITY,
            OBM_COMPSIZE, OBM_UNCOMPSIZE, CON_CONNECTIONID)
        VALUES (7000009001, 7, 7000000002, 'captain@ship.example', 'office@shore.example', 'Report', TIMESTAMP '2020-01-02 07:00:00', 14, 1,
            700, 1400, 7000009002)" : "")));

    /// <summary>
    /// Expected values are derived from the rows inserted by Connections(true), so changing those
    /// inserts means reworking the numbers below.
    /// </summary>
    [Fact]
    public async Task HistoryLastConnectAndMailsComeFromTheConnectionRows()
    {
        // Makes the rows before the try, so the finally only runs once they exist.
        await Connections(true);
        try
        {
            var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
            // The window covers all three connections; maxSize=2 limits the first page to two.
            var history = await admin.GetFromJsonAsync<JsonArray>(
                "api/v1/Connection/History?fromDate=2020-01-02T00:00:00Z&toDate=2020-01-03T00:00:00Z&offset=0&maxSize=2");
            // History comes newest start time first: 16:00 (7000009003), then 12:00 (7000009002).
            Assert.Equal([7000009003L, 7000009002L], history!.Select(h => h!["id"]!.GetValue<long>()));
            // 7000009003 was inserted with CON_STATUS 0, and it is reported as not successful.
            Assert.False(history[0]!["success"]!.GetValue<bool>());
            // For 7000009002: duration 12:00:00 to 12:00:30 is 30 seconds, and outboundBytes 700
            // is the compressed size of its one outbound mail, not the uncompressed 1400; the
            // method name comes from carrier 7000000002.
            Assert.Equal(("Iridium", 30, 700), (history[1]!["method"]!.GetValue<string>(), history[1]!["durationSec"]!.GetValue<int>(),
                history[1]!["outboundBytes"]!.GetValue<int>()));
            // Offset 2 skips the two rows above, leaving only the oldest connection on this page.
            var page2 = await admin.GetFromJsonAsync<JsonArray>(
                "api/v1/Connection/History?fromDate=2020-01-02T00:00:00Z&toDate=2020-01-03T00:00:00Z&offset=2&maxSize=2");
            var first = Assert.Single(page2!)!;
            // 1500 is the compressed sizes 1000 + 500 of its two inbound mails; 08:00:00 to
            // 08:02:00 gives 120 seconds.
            Assert.Equal((7000009001L, 1500, 120), (first["id"]!.GetValue<long>(), first["inboundBytes"]!.GetValue<int>(), first["durationSec"]!.GetValue<int>()));

            var inbound = await admin.GetFromJsonAsync<JsonArray>("api/v1/Connection/7000009001/InboundMails");
            // Mails come in time order: 08:01:00 before 08:01:30.
            Assert.Equal(["Orders 1", "Orders 2"], inbound!.Select(m => m!["subject"]!.GetValue<string>()));
            // No outbound mail points at 7000009001, so its list is empty rather than missing.
            Assert.Empty((await admin.GetFromJsonAsync<JsonArray>("api/v1/Connection/7000009001/OutboundMails"))!);
            var outbound = await admin.GetFromJsonAsync<JsonArray>("api/v1/Connection/7000009002/OutboundMails");
            Assert.Equal("Report", Assert.Single(outbound!)!["subject"]!.GetValue<string>());

            // The last connect is the one that started latest, even though it failed.
            var last = await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/LastConnect");
            Assert.Equal(7000009003, last!["id"]!.GetValue<long>());
            var detail = await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/LastConnectDetail");
            Assert.Equal(7000009003, detail!["id"]!.GetValue<long>());
            // The test rows carry no incoming files, so that list is empty.
            Assert.Empty(detail["incomingFiles"]!.AsArray());
            Assert.True(await admin.GetFromJsonAsync<bool>("api/v1/Connection/LcrEnabled"));
            var gateway = await admin.GetFromJsonAsync<JsonArray>("api/v1/Connection/GatewayInfo");
            // The first gateway entry comes from the seeded data, not from the test rows.
            Assert.Equal(("127.0.0.1", 4590), (gateway![0]!["hostname"]!.GetValue<string>(), gateway[0]!["port"]!.GetValue<int>()));
        }
        finally
        {
            await Connections(false);
        }
    }

    [Fact]
    public async Task CloudSettingsDecideTheNextConnectAndConnectionEditWritesTheMethod()
    {
        // The finally uses the same call, so the settings written here are undone as well.
        await Connections(false);
        try
        {
            var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
            var next = await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/NextConnect");
            // Connections cleared the scheduling method and the schedule, so nothing is scheduled
            // yet.
            Assert.False(next!["automaticConnectEnabled"]!.GetValue<bool>());

            var settings = (await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/Cloud/Settings"))!;
            // Connections set VES_USETRANSMISSIONPROTOCOL to 1, and the settings report it as
            // usesNewProtocol.
            Assert.True(settings["usesNewProtocol"]!.GetValue<bool>());
            // Schedule method 2 with two fixed times; only the time of day of each entry is
            // checked below.
            settings["scheduleMethod"] = 2;
            settings["lcrDelay"] = 15;
            settings["schedule"] = new JsonArray(new JsonObject { ["time"] = "2000-01-01T06:00:00" }, new JsonObject { ["time"] = "2000-01-01T18:00:00" });
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("api/v1/Connection/Cloud/Settings", settings)).StatusCode);
            settings = (await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/Cloud/Settings"))!;
            // Reading back shows all three changes stored: method 2, delay 15 and two schedule
            // entries.
            Assert.Equal((2, 15, 2), (settings["scheduleMethod"]!.GetValue<int>(), settings["lcrDelay"]!.GetValue<int>(), settings["schedule"]!.AsArray().Count));

            next = await admin.GetFromJsonAsync<JsonObject>("api/v1/Connection/NextConnect");
            Assert.True(next!["automaticConnectEnabled"]!.GetValue<bool>());
            var at = next["nextConnectionTime"]!.GetValue<DateTime>().ToUniversalTime();
            // With runs at 06:00 and 18:00, 12 hours apart, the next one is always later than now
            // and at most 12 hours away, on the hour, in UTC.
            Assert.True(at > DateTime.UtcNow && at <= DateTime.UtcNow.AddHours(12) && at.Hour is 6 or 18 && at.Minute == 0);

            // A schedule method outside the accepted values is refused with 400.
            settings["scheduleMethod"] = 99;
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("api/v1/Connection/Cloud/Settings", settings)).StatusCode);

            // The connection method's plain host and port.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("api/v1/Connection/7000000002",
                new { tlsEnabled = false, hostname = "127.0.0.7", port = 4610 })).StatusCode);
            // The edit is read back through the carrier listing, where connection 7000000002
            // appears as a carrier with the same id.
            var carriers = await admin.GetFromJsonAsync<JsonArray>("api/v1/Carrier");
            var iridium = carriers!.Single(c => c!["id"]!.GetValue<long>() == 7000000002)!;
            Assert.Equal(("127.0.0.7", 4610, false),
                (iridium["hostname"]!.GetValue<string>(), iridium["port"]!.GetValue<int>(), iridium["tlsEnabled"]!.GetValue<bool>()));

            var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
            // The cloud settings need more than a crew sign-in.
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Connection/Cloud/Settings")).StatusCode);
        }
        finally
        {
            await Connections(false);
        }
    }
}
