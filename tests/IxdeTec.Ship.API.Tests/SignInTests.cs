/*
 * Tests the sign-in endpoint. It covers password sign-in by email or alias, session state as seen
 * through IsLoggedIn and Logout, the status codes for wrong, unknown, disabled, deleted and
 * forced-change accounts, and role app passwords when UBAC forbids direct sign-in. A session stays
 * with the HttpClient that signed in, so a fresh client from fixture.Rest() is used wherever a
 * test needs a signed-out caller. Rows changed through ShipApiFixture.Database are put back in
 * finally blocks, because the other tests of the collection use the same database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.Application.Domain.RoleAppPassword;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class SignInTests(ShipApiFixture fixture)
{
    /// <summary>
    /// Posts the JSON body {username, password, checkChangePassword}. Only the forced-change case
    /// sets checkChangePassword, which turns that refusal from 404 into 401 with the reset page in
    /// the body.
    /// </summary>
    private static Task<HttpResponseMessage> Login(HttpClient rest, string username, string password, bool checkChangePassword = false) =>
        rest.PostAsJsonAsync("api/v1/Authentication/Login", new { username, password, checkChangePassword });

    [Fact]
    public async Task LegacyPasswordSignsInByEmailOrAliasAndLogoutEndsTheSession()
    {
        var rest = fixture.Rest();
        Assert.False(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));

        var login = await Login(rest, "admin@ship.example", "Admin123!");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // A plain password sign-in has no app-password creator, which tells it apart from the role
        // app password sign-in tested below.
        Assert.Null((await login.Content.ReadFromJsonAsync<JsonObject>())!["appPasswordCreatorAccountId"]);
        Assert.True(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));

        Assert.Equal(HttpStatusCode.OK, (await rest.PostAsync("api/v1/Authentication/Logout", null)).StatusCode);
        Assert.False(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));
        // A second Logout on the same client gives 401 because no session is left.
        Assert.Equal(HttpStatusCode.Unauthorized, (await rest.PostAsync("api/v1/Authentication/Logout", null)).StatusCode);

        // The captain's alias, any case
        var alias = fixture.Rest();
        Assert.Equal(HttpStatusCode.OK, (await Login(alias, "MASTER@ship.example", "Captain123!")).StatusCode);
        var info = await alias.GetFromJsonAsync<JsonObject>("api/v1/Account/AccountInfo");
        // Id 7000000002 shows that the alias resolved to the captain's own account, the same
        // account the app password test uses as creator.
        Assert.Equal(7000000002, info!["id"]!.GetValue<long>());
    }

    [Fact]
    public async Task WrongPasswordUnknownUserLockedOutAndForcedChangeAreRefused()
    {
        var rest = fixture.Rest();
        var wrong = await Login(rest, "crew@ship.example", "Crew123?");
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("Incorrect email or password", (await wrong.Content.ReadFromJsonAsync<JsonObject>())!["detail"]!.GetValue<string>());
        // An unknown user gets the same 400 as a wrong password.
        Assert.Equal(HttpStatusCode.BadRequest, (await Login(rest, "nobody@ship.example", "Crew123!")).StatusCode);
        Assert.False(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));

        try
        {
            // A disabled account is locked out (404); a deleted one is unknown.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_USER SET USR_ROWSTATUS = 1 WHERE USR_USERID = 7000000003"));
            // User 7000000003 is the crew account signed in above, so these updates change only
            // how that account is treated.
            Assert.Equal(HttpStatusCode.NotFound, (await Login(rest, "crew@ship.example", "Crew123!")).StatusCode);
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_USER SET USR_ROWSTATUS = 2 WHERE USR_USERID = 7000000003"));
            Assert.Equal(HttpStatusCode.BadRequest, (await Login(rest, "crew@ship.example", "Crew123!")).StatusCode);

            // An account that must change its password is sent to the reset page by the web GUI.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_USER SET USR_ROWSTATUS = 0, USR_FORCECHANGEPASSWORD = 1 WHERE USR_USERID = 7000000003"));
            var forced = await Login(rest, "crew@ship.example", "Crew123!", checkChangePassword: true);
            Assert.Equal(HttpStatusCode.Unauthorized, forced.StatusCode);
            Assert.Contains("ResetPassword", await forced.Content.ReadAsStringAsync());
            // A 401 from the forced-change check must not leave a session behind.
            Assert.False(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));
            // Without the check it is not signed in either.
            Assert.Equal(HttpStatusCode.NotFound, (await Login(rest, "crew@ship.example", "Crew123!")).StatusCode);
            Assert.False(await rest.GetFromJsonAsync<bool>("api/v1/Authentication/IsLoggedIn"));
        }
        finally
        {
            // Both columns go back to 0 so the crew account, which other tests sign in with, works
            // again.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_USER SET USR_ROWSTATUS = 0, USR_FORCECHANGEPASSWORD = 0 WHERE USR_USERID = 7000000003"));
        }
    }

    /// <summary>
    /// Covers the app-password path end to end: created for the role account, used while UBAC
    /// blocks the plain password, generated, listed and deleted through the API, and refused once
    /// the creator is off hire.
    /// </summary>
    [Fact]
    public async Task StationaryAccountIsReachedByRoleAppPasswordWhenUbacForbidsDirectSignIn()
    {
        // The captain (crew, on hire) makes an app password for the stationary admin account.
        string appPassword;
        // The first app password is made through MediatR in a DI scope that is disposed after the
        // call. The command gets 7000000001, the admin role account, and 7000000002, the captain,
        // who must come back later as creator.
        using (var scope = fixture.Services.CreateScope())
        {
            (appPassword, var error) = await scope.ServiceProvider.GetRequiredService<IMediator>()
                .Send(new CreateRoleAppPasswordCommand(7000000001, 7000000002));
            Assert.Null(error);
        }

        try
        {
            // The UPDATE has no WHERE, so UBAC is switched on for every vessel row.
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSEL SET VES_UBACENABLED = 1"));
            var direct = await Login(fixture.Rest(), "admin@ship.example", "Admin123!");
            Assert.Equal(HttpStatusCode.BadRequest, direct.StatusCode);
            Assert.Equal("Direct login is disabled for this ship account",
                (await direct.Content.ReadFromJsonAsync<JsonObject>())!["detail"]!.GetValue<string>());

            var rest = fixture.Rest();
            // The role account's username is used with the app password in place of its own
            // password; the response then names the captain as creator.
            var login = await Login(rest, "admin@ship.example", appPassword);
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            var body = (await login.Content.ReadFromJsonAsync<JsonObject>())!;
            Assert.Equal(7000000002, body["appPasswordCreatorAccountId"]!.GetValue<long>());
            Assert.Equal("captain@ship.example", body["appPasswordCreatorAccountEmail"]!.GetValue<string>());

            // Signed in as the role account on the captain's behalf, a new app password is made,
            // listed, signs in, and once deleted no longer does.
            var generated = await rest.PutAsync("api/v1/RoleAppPassword/:Generate", null);
            Assert.Equal(HttpStatusCode.OK, generated.StatusCode);
            var second = await generated.Content.ReadFromJsonAsync<string>();
            Assert.Equal(HttpStatusCode.OK, (await Login(fixture.Rest(), "admin@ship.example", second!)).StatusCode);

            var list = (await rest.GetFromJsonAsync<JsonArray>("api/v1/RoleAppPassword"))!;
            var ids = list.Select(p => p!["id"]!.GetValue<long>()).ToList();
            Assert.True(ids.Count >= 2);
            // The second password is taken to be the entry with the highest id.
            var newest = ids.Max();
            Assert.Equal(HttpStatusCode.NoContent, (await rest.DeleteAsync($"api/v1/RoleAppPassword/{newest}")).StatusCode);
            // Once deleted, the second password gives 400 like a wrong password, while the first
            // still works.
            Assert.Equal(HttpStatusCode.BadRequest, (await Login(fixture.Rest(), "admin@ship.example", second)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Login(fixture.Rest(), "admin@ship.example", appPassword)).StatusCode);

            // Without a creator on hire the app password no longer opens the account.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_HIRE SET HIR_TO = HIR_FROM WHERE USR_USERID = 7000000002"));
            Assert.Equal(HttpStatusCode.NotFound, (await Login(fixture.Rest(), "admin@ship.example", appPassword)).StatusCode);
        }
        finally
        {
            // UBAC is turned off again, and the captain gets a hire ending 90 days after today's
            // UTC date, so the creator is on hire for later tests.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_VESSEL SET VES_UBACENABLED = 0; UPDATE DV_HIRE SET HIR_TO = TRUNC(get_utc_date()) + 90 WHERE USR_USERID = 7000000002"));
        }
    }
}
