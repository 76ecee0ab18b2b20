/*
 * Covers the password endpoints: the public policy and approver lookups, changing a password, and
 * the reset-request flow from request through approval or rejection to history. Each test uses
 * fresh REST clients from the shared fixture. Changes to seeded users are undone in the test
 * itself, by changing the password back or clearing the stored hash. The fixture's ResetDatabase
 * also restores these rows when the collection starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>
/// Uses the same ShipApiFixture as the other collection classes, so the seeded users must end each
/// test with their seeded passwords.
/// </summary>
[Collection(nameof(ShipApiCollection))]
public class PasswordTests(ShipApiFixture fixture)
{
    [Fact]
    public async Task PolicyAndApproversAreOpenToEveryone()
    {
        // A client with its own empty cookie jar and no login, which checks that these routes need
        // no sign-in.
        var anonymous = fixture.Rest();
        var policy = (await anonymous.GetFromJsonAsync<JsonObject>("api/v1/Password/PasswordPolicy"))!;
        Assert.Equal(8, policy["minPasswordLength"]!.GetValue<int>());
        var approvers = (await anonymous.GetFromJsonAsync<JsonArray>("api/v1/Password/ApproversOfRequestResetPassword"))!;
        // Exactly one approver role is expected, in this order.
        Assert.Equal(["Ship Admin"], approvers.Select(a => a!.GetValue<string>()));
    }

    [Fact]
    public async Task ChangedPasswordIsStoredAsIdentityHashAndSignsIn()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var wrongOld = await crew.PostAsJsonAsync("api/v1/Password/Change",
            new { email = "crew@ship.example", oldPassword = "nope", newPassword = "Sailor#2026" });
        // A wrong old password is refused with 400, and the password stays unchanged for the next
        // call.
        Assert.Equal(HttpStatusCode.BadRequest, wrongOld.StatusCode);

        var changed = await crew.PostAsJsonAsync("api/v1/Password/Change",
            new { email = "crew@ship.example", oldPassword = "Crew123!", newPassword = "Sailor#2026" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        // After the change, the old password fails login with 400 rather than 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Rest().PostAsJsonAsync("api/v1/Authentication/Login",
            new { username = "crew@ship.example", password = "Crew123!" })).StatusCode);
        // SignedIn asserts a 200 login, so this line is itself the check that the new password
        // works.
        await fixture.SignedIn("crew@ship.example", "Sailor#2026");

        // And back, now checked against the new hash.
        Assert.Equal(HttpStatusCode.OK, (await crew.PostAsJsonAsync("api/v1/Password/Change",
            new { email = "crew@ship.example", oldPassword = "Sailor#2026", newPassword = "Crew123!" })).StatusCode);
        // Restoring the seeded password keeps later tests that sign in as crew working.
        await fixture.SignedIn("crew@ship.example", "Crew123!");
    }

    [Fact]
    public async Task ResetRequestIsApprovedOrRejectedAndKeptInTheHistory()
    {
        var anonymous = fixture.Rest();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync("api/v1/Password/RequestResetPassword",
            new { email = "captain@ship.example" })).StatusCode);
        // An address with no matching user is refused with 400. The pending list below therefore
        // holds requests only for seeded users.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("api/v1/Password/RequestResetPassword",
            new { email = "nobody@ship.example" })).StatusCode);

        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        var pending = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Password/PendingResetPassword"))!;
        // Request ids are looked up by the seeded users' display names. Single fails if a user has
        // no pending request or has two.
        var captains = pending.Single(p => p!["username"]!.GetValue<string>() == "Anna Captain")!["id"]!.GetValue<long>();
        var crews = pending.Single(p => p!["username"]!.GetValue<string>() == "Carl Crew")!["id"]!.GetValue<long>();

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"api/v1/Password/ResetPassword/{captains}/:Approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"api/v1/Password/ResetPassword/{crews}/:Reject", null)).StatusCode);

        // The approved reset sets the password to the e-mail address; the rejected one changes nothing.
        try
        {
            // Signing in with the e-mail address as the password proves the approved reset took
            // effect.
            await fixture.SignedIn("captain@ship.example", "captain@ship.example");
            // The rejected user still signs in with the old password.
            await fixture.SignedIn("crew@ship.example", "Crew123!");
        }
        finally
        {
            // Runs in finally so user 7000000002's hash is back to NULL, the value ResetDatabase
            // also sets, even when a sign-in above fails.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_USER SET USR_HASHEDANDSALTEDPWD = NULL WHERE USR_USERID = 7000000002"));
        }

        // After the approve and the reject, nothing is left pending.
        Assert.Empty((await admin.GetFromJsonAsync<JsonArray>("api/v1/Password/PendingResetPassword"))!);
        var history = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Password/ResetPasswordHistory"))!;
        // History records status 1 for the approved request and 2 for the rejected one.
        Assert.Equal(1, history.Single(h => h!["id"]!.GetValue<long>() == captains)!["status"]!.GetValue<int>());
        Assert.Equal(2, history.Single(h => h!["id"]!.GetValue<long>() == crews)!["status"]!.GetValue<int>());
    }
}
