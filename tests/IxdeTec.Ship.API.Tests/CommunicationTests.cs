/*
 * Tests the communication-equipment REST endpoints and the one-time worker that fills in the
 * vessel's default carrier, against the database shared by the fixture collection. Reset deletes
 * every equipment, carrier and modem row above id 7000000002, restores that modem's host and port,
 * and points the vessel's default carrier back at 7000000001, so each test starts from the seeded
 * rows whatever earlier runs left. Equipment reads the full listing but keeps only rows above the
 * seeded ids, sorted by priority, so the ordering assertions see only equipment made by the test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.API.Background.OneTime;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxdeTec.Ship.API.Tests;

/// <summary>Communication equipment (api/v1/Communication) and the default carrier set at start.</summary>
[Collection(nameof(ShipApiCollection))]
public class CommunicationTests(ShipApiFixture fixture)
{
    /// <summary>Only the seeded equipment, as seed.sql has it.</summary>
    internal static Task Reset() => ShipApiFixture.Database(db => db.ExecuteAsync(@"
        DELETE FROM DV_CARRIERVESSELCONF WHERE CVC_CARRIERVESSELID > 7000000002;
        DELETE FROM DV_VESSELEQUIPMENT WHERE VEQ_VESSELEQUIPMENTID > 7000000002;
        DELETE FROM DV_MODEMVESSEL WHERE MDV_MODEMVESSELID > 7000000002;
        UPDATE DV_MODEMVESSEL SET MDV_IPHOSTNAME = '127.0.0.1', MDV_IPPORT = 4601 WHERE MDV_MODEMVESSELID = 7000000002;
        UPDATE DV_VESSEL SET VES_DEFAULTCARRIERVESSELID = 7000000001"));

    /// <summary>
    /// Only 7000000001 and 7000000002 are seeded, so the filter drops them and keeps this test's
    /// rows; sorting by ascending priority puts the lowest priority number first. The
    /// null-forgiving accesses throw if an element or the configurationId or priority field is
    /// missing.
    /// </summary>
    private static async Task<JsonObject[]> Equipment(HttpClient rest) =>
        (await rest.GetFromJsonAsync<JsonArray>("api/v1/Communication/Equipment"))!
        .Select(e => e!.AsObject()).Where(e => e["configurationId"]!.GetValue<long>() > 7000000002)
        .OrderBy(e => e["priority"]!.GetValue<int>()).ToArray();

    [Fact]
    public async Task EquipmentIsMadeReorderedSkippedEditedAndDeleted()
    {
        // Clears rows left behind by an earlier failed run, which would otherwise add letters to
        // the order checks.
        await Reset();
        // The admin sign-in; the crew sign-in further down shows the same endpoints refused to a
        // non-admin.
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        var ids = new Dictionary<string, long>();
        // Priorities 3, 4 and 5 make the list read A, B, C; each row gets its own port, from 4703
        // to 4705.
        foreach (var (name, priority) in new[] { ("A", 3), ("B", 4), ("C", 5) })
        {
            var made = await admin.PostAsJsonAsync("api/v1/Communication/Equipment", new
            {
                description = "Test " + name, priority, carrierId = 1, modemId = 1, ipHost = "127.0.0.1", ipPort = 4700 + priority,
                comTimeout = 60, schedulingAllowed = true, equipmentIp = "127.0.0.5"
            });
            // The response body is the new configuration id as a bare number, kept under its
            // letter for the calls below.
            Assert.Equal(HttpStatusCode.OK, made.StatusCode);
            ids[name] = await made.Content.ReadFromJsonAsync<long>();
        }
        // Character 5 of "Test A" is 'A', so each row maps to its letter; an edited description
        // like "Test A edited" still yields 'A'.
        string Order(JsonObject[] list) => string.Concat(list.Select(e => e["description"]!.GetValue<string>()[5]));
        Assert.Equal("ABC", Order(await Equipment(admin)));

        // C moves up past B; A moves down past C; at the top nothing moves.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"api/v1/Communication/Equipment/{ids["C"]}/Priority/:Increment", null)).StatusCode);
        // Increment swaps C (5) with the row just above it, B (4), giving A 3, C 4, B 5, so it
        // moves a row towards the smaller number.
        Assert.Equal("ACB", Order(await Equipment(admin)));
        // Decrement swaps A (3) with C (4), giving C 3, A 4, B 5.
        await admin.PutAsync($"api/v1/Communication/Equipment/{ids["A"]}/Priority/:Decrement", null);
        Assert.Equal("CAB", Order(await Equipment(admin)));
        // The moves swap priority values between rows instead of renumbering, so the set stays 3,
        // 4, 5.
        Assert.Equal([3, 4, 5], (await Equipment(admin)).Select(e => e["priority"]!.GetValue<int>()));
        // The seeded default carrier holds priority 1; incrementing the top row leaves it at 1
        // rather than failing or going to 0.
        await admin.PutAsync("api/v1/Communication/Equipment/7000000001/Priority/:Increment", null);
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonObject>("api/v1/Communication/Equipment/7000000001"))!["priority"]!.GetValue<int>());

        // B skipped, A no longer connects by itself.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"api/v1/Communication/Equipment/{ids["B"]}/Skip?skip=3", null)).StatusCode);
        // Disabling automatic connection shows up as schedulingAllowed false in the listing,
        // checked below.
        await admin.PutAsync($"api/v1/Communication/Equipment/{ids["A"]}/AutomaticConnection/:Disable", null);
        var list = await Equipment(admin);
        Assert.Equal(3, list.Single(e => e["description"]!.GetValue<string>() == "Test B")["skip"]!.GetValue<int>());
        Assert.False(list.Single(e => e["description"]!.GetValue<string>() == "Test A")["schedulingAllowed"]!.GetValue<bool>());
        // An id with no row gives 404 rather than an empty success.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync("api/v1/Communication/Equipment/7000000999/Skip?skip=1", null)).StatusCode);

        // A edited from its own detail.
        var detail = (await admin.GetFromJsonAsync<JsonObject>($"api/v1/Communication/Equipment/{ids["A"]}"))!;
        // The PUT body is the GET detail sent back with a changed description and port and
        // editSizePermission set to an empty array.
        detail["description"] = "Test A edited";
        detail["ipPort"] = 4800;
        detail["editSizePermission"] = new JsonArray();
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"api/v1/Communication/Equipment/{ids["A"]}", detail)).StatusCode);
        detail = (await admin.GetFromJsonAsync<JsonObject>($"api/v1/Communication/Equipment/{ids["A"]}"))!;
        Assert.Equal(("Test A edited", 4800), (detail["description"]!.GetValue<string>(), detail["ipPort"]!.GetValue<int>()));

        // B deleted; the default carrier may not be.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"api/v1/Communication/Equipment/{ids["B"]}")).StatusCode);
        // With B gone, C (3) and A (4) remain.
        Assert.Equal("CA", Order(await Equipment(admin)));
        // 7000000001 is the vessel's default carrier after Reset, so deleting it is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("api/v1/Communication/Equipment/7000000001")).StatusCode);

        var restriction = await admin.GetFromJsonAsync<JsonArray>("api/v1/Communication/CarrierRestriction/7000000001");
        // The seeded data gives the default carrier two restriction entries.
        Assert.Equal(2, restriction!.Count);
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Communication/Equipment")).StatusCode);
        // Resets again so later tests in the collection don't see the rows made here.
        await Reset();
    }

    [Fact]
    public async Task DefaultCarrierIsSetAtStartOnlyWhenNoneIs()
    {
        // The try/finally below restores the priority changed here even when an assertion fails
        // midway.
        await Reset();
        try
        {
            // With no default set and 7000000001 raised to priority 3, the other seeded carrier
            // 7000000002 is the one the worker picks.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_VESSEL SET VES_DEFAULTCARRIERVESSELID = NULL; UPDATE DV_CARRIERVESSELCONF SET CVC_PRIORITY = 3 WHERE CVC_CARRIERVESSELID = 7000000001"));
            // Two passes, both expecting 7000000002: between them 7000000001 goes back to priority
            // 1, so a worker that recomputed would pick it, and the second pass shows an existing
            // default is kept.
            foreach (var expected in new[] { 7000000002L, 7000000002L })
            {
                // A new worker each pass; awaiting ExecuteTask after StartAsync waits until the
                // background execution has finished, so the query below sees its write.
                var worker = new SetDefaultCarrierIdWorker(fixture.Services, NullLogger<SetDefaultCarrierIdWorker>.Instance);
                await worker.StartAsync(CancellationToken.None);
                await worker.ExecuteTask!;
                Assert.Equal(expected, await ShipApiFixture.Database(db => db.QuerySingleAsync<long>("SELECT VES_DEFAULTCARRIERVESSELID FROM DV_VESSEL")));
                // Once set, the default stays.
                await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_CARRIERVESSELCONF SET CVC_PRIORITY = 1 WHERE CVC_CARRIERVESSELID = 7000000001"));
            }
        }
        finally
        {
            // Puts 7000000001 back to priority 1 before the Reset, which doesn't touch priorities.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_CARRIERVESSELCONF SET CVC_PRIORITY = 1 WHERE CVC_CARRIERVESSELID = 7000000001"));
            await Reset();
        }
    }
}
