/*
 * Tests hire (sign-on) periods of crew members through the REST endpoints and the account gRPC
 * service. NewCrewMember inserts a new user in group 7000000003 with a known password for each
 * scenario, so requests, approvals and rejections don't meet seeded hires. The first test follows
 * a request through pending, edit, approval, extension and rejection, checking both REST and gRPC
 * views at each step; the second has an admin create and delete periods and the member end a
 * running one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Access.Client.Shared;
using Dapper;
using Google.Protobuf.WellKnownTypes;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class HireTests(ShipApiFixture ship)
{
    /// <summary>A new crew member (group Crew, whose sign-on needs approval) with password "Crew123!".</summary>
    private async Task<(long Id, string Email)> NewCrewMember()
    {
        // Both inserts run inside one Database call and use the same id.
        return await ShipApiFixture.Database(async db =>
        {
        // The next free user id is one past the highest; the email is built from it, so it is new
        // too.
        var id = await db.ExecuteScalarAsync<long>("SELECT MAX(USR_USERID) + 1 FROM DV_USER");
        var email = $"crew{id}@ship.example";
        // The password is stored as md5('Crew123!'), which is why the tests sign in with that
        // password.
        await db.ExecuteAsync(@"INSERT INTO DV_USER (USR_USERID, VES_VESSELID, COM_COMPANYID, USR_NAME, USR_EMAIL, USR_CRYPTED_PASSWORD, USR_ROWSTATUS,
            USR_VESSELUSER, USR_ADMINUSER, USR_FORCECHANGEPASSWORD, USR_CANNOTCHANGEPW, USR_TACAPPROVED)
            VALUES (:id, 7, 1, :name, :email, md5('Crew123!'), 0, 0, 0, 0, 0, 1)", new { id, name = "Crew " + id, email });
        // Membership in group 7000000003 makes the member's sign-on need approval.
        await db.ExecuteAsync("INSERT INTO DV_USERGROUPMEMBER (USG_USERGROUPID, USR_USERID) VALUES (7000000003, :id)", new { id });
        return (id, email);
        });
    }

    [Fact]
    public async Task CrewAsksToSignOnAndTheApprovedOneIsActiveTheRejectedOneNot()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        var grpc = new Account.AccountClient(ship.Channel);
        // Midnight UTC, 30 days ahead.
        var toDate = DateTime.UtcNow.Date.AddDays(30);

        var (approvedId, approvedEmail) = await NewCrewMember();
        var crew = await ship.SignedIn(approvedEmail, "Crew123!");
        var asked = await (await crew.PostAsJsonAsync("api/v1/Hire/Me/Create", new { ToDate = toDate })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(0, (int)asked["status"]); // pending
        var hireId = (long)asked["id"];
        // The member's own current hire is the request just made.
        Assert.Equal(hireId, (long)(await crew.GetFromJsonAsync<JsonObject>("api/v1/Hire/Me/Hire"))["id"]);
        var pending = await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Pending");
        Assert.Contains(pending, h => (long)h["id"] == hireId);
        var viaGrpc = await grpc.GetAccountHireAsync(new GetAccountHireRequest { Username = approvedEmail });
        // gRPC shows the same request as Pending.
        Assert.Equal(HireStatus.Pending, viaGrpc.Status);

        // The captain's side may move the requested end, not before its start.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync($"api/v1/Hire/Crew/{hireId}/:Edit?toDate={DateTime.UtcNow.Date.AddDays(-1):yyyy-MM-dd}", null)).StatusCode);
        // Two days later than asked, to check that the edit is stored on approval.
        toDate = toDate.AddDays(2);
        Assert.True((await admin.PutAsync($"api/v1/Hire/Crew/{hireId}/:Edit?toDate={toDate:yyyy-MM-dd}", null)).IsSuccessStatusCode);
        Assert.True((await admin.PutAsync($"api/v1/Hire/Crew/{hireId}/:Approve", null)).IsSuccessStatusCode);
        var mine = await crew.GetFromJsonAsync<JsonObject>("api/v1/Hire/Me/Hire");
        Assert.Equal(1, (int)mine["status"]); // active
        // The active hire ends on the date set by the edit, not the one first requested.
        Assert.Equal(toDate, (DateTime)mine["toDate"]);
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Active"), h => (long)h["userId"] == approvedId);
        // Approval moves the hire from the pending list to the active one.
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Pending"), h => (long)h["id"] == hireId);
        viaGrpc = await grpc.GetAccountHireAsync(new GetAccountHireRequest { Username = approvedEmail });
        Assert.Equal(HireStatus.Active, viaGrpc.Status);
        Assert.Equal(toDate, viaGrpc.ToDate.ToDateTime());
        // Asking again while active gives the active period back.
        var again = await grpc.RegisterHireAsync(new RegisterHireRequest { AccountId = approvedId, ToDate = Timestamp.FromDateTime(toDate.AddDays(5)) });
        Assert.Equal(HireStatus.Active, again.Status);
        // The end date stays that of the active period; the five days asked are not taken.
        Assert.Equal(toDate, again.ToDate.ToDateTime());

        // The crew member extends the period: a later end date for a group that needs approval is
        // a new sign-on request.
        var extended = await crew.PutAsync($"api/v1/Hire/:Edit?userId={approvedId}&hireId={(long)mine["id"]}&toDate={toDate.AddDays(10):yyyy-MM-dd}", null);
        // Prints the response body when the call fails.
        Assert.True(extended.IsSuccessStatusCode, await extended.Content.ReadAsStringAsync());
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Pending"),
            h => (long)h["userId"] == approvedId && (DateTime)h["toDate"] == toDate.AddDays(10));
        // Until the new request is decided, the member's current hire keeps its earlier end date.
        Assert.Equal(toDate, (DateTime)(await crew.GetFromJsonAsync<JsonObject>("api/v1/Hire/Me/Hire"))["toDate"]);

        var (rejectedId, rejectedEmail) = await NewCrewMember();
        // A request made through gRPC is pending too.
        var registered = await grpc.RegisterHireAsync(new RegisterHireRequest { AccountId = rejectedId, ToDate = Timestamp.FromDateTime(toDate) });
        Assert.Equal(HireStatus.Pending, registered.Status);
        Assert.True((await admin.PutAsync($"api/v1/Hire/Crew/{registered.HireId}/:Reject", null)).IsSuccessStatusCode);
        var rejected = await ship.SignedIn(rejectedEmail, "Crew123!");
        // After rejection the member has no current hire, and the call answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await rejected.GetAsync("api/v1/Hire/Me/Hire")).StatusCode);
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Active"), h => (long)h["userId"] == rejectedId);
        // gRPC reports no hire at all, rather than a rejected one.
        Assert.Equal(HireStatus.None, (await grpc.GetAccountHireAsync(new GetAccountHireRequest { Username = rejectedEmail })).Status);
    }

    [Fact]
    public async Task StaffSignsCrewOnAndOffAndCrewEndsTheirOwn()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        var (userId, email) = await NewCrewMember();
        var today = DateTime.UtcNow.Date;
        // A newly made member appears among crew without a hire.
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew/WithoutHire"), c => (long)c["id"] == userId);
        // Creates a period from the given day to 20 days ahead for this member and returns its id,
        // failing with the response body if the call fails.
        async Task<long> Create(DateTime from)
        {
            var created = await admin.PostAsJsonAsync("api/v1/Hire/Crew/Create", new { Id = userId, FromDate = from, ToDate = today.AddDays(20) });
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
            return (long)(await created.Content.ReadFromJsonAsync<JsonObject>())["id"];
        }

        // A period not started yet is removed outright.
        var later = await Create(today.AddDays(2));
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/History"), h => (long)h["id"] == later);
        Assert.True((await admin.DeleteAsync($"api/v1/Hire/Crew/DeleteHire?hireId={later}")).IsSuccessStatusCode);
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/History"), h => (long)h["id"] == later);

        // A running one, ended by the crew member, ends today; someone else's can't be ended.
        var count = await admin.GetFromJsonAsync<JsonObject>("api/v1/Hire/Count");
        var running = await Create(today);
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Active"), h => (long)h["id"] == running);
        // Once a running period exists the member leaves the without-hire list.
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew/WithoutHire"), c => (long)c["id"] == userId);
        Assert.Equal((int)count["hireCount"] + 1, (int)(await admin.GetFromJsonAsync<JsonObject>("api/v1/Hire/Count"))["hireCount"]);
        var crew = await ship.SignedIn(email, "Crew123!");
        // Hire 7000000002 belongs to someone else, so ending it is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.PutAsync("api/v1/Hire/Me/:Delete?hireId=7000000002", null)).StatusCode);
        Assert.True((await crew.PutAsync($"api/v1/Hire/Me/:Delete?hireId={running}", null)).IsSuccessStatusCode);
        // Ending a running period sets its end to today rather than deleting it.
        Assert.Equal(today, (DateTime)(await crew.GetFromJsonAsync<JsonArray>("api/v1/Hire/Me/ListHire")).Single(h => (long)h["id"] == running)["toDate"]);
        Assert.NotNull(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew"));
        Assert.NotNull(await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew/Next"));

        // Ended today, with the next period booked: the member is still listed once among the next hires.
        var nextHires = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew/Next"))!.Count;
        // A period booked in two days is added for the member whose period ended today.
        await Create(today.AddDays(2));
        Assert.Equal(nextHires, (await admin.GetFromJsonAsync<JsonArray>("api/v1/Hire/Crew/Next"))!.Count);
    }
}
