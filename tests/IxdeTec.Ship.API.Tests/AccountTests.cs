using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class AccountTests(ShipApiFixture fixture)
{
    [Fact]
    public async Task AdminReadsAccountsGroupsPermissionsAndAccess()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");

        var users = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Account"))!;
        Assert.Contains(users, u => u!["email"]!.GetValue<string>() == "crew@ship.example");
        var stationary = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Account/Stationary"))!;
        Assert.Equal(["admin@ship.example"], stationary.Select(u => u!["email"]!.GetValue<string>()));
        var groups = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Account/Group"))!;
        Assert.Contains(groups, g => g!.ToJsonString().Contains("Officers"));
        Assert.Equal(3, await admin.GetFromJsonAsync<long>("api/v1/Account/Permission/Users"));
        var access = await admin.GetStringAsync("api/v1/Account/Access");
        Assert.StartsWith("[", access);

        var info = (await admin.GetFromJsonAsync<JsonObject>("api/v1/Account/AccountInfo"))!;
        Assert.Equal("Ship Admin", info["username"]!.GetValue<string>());
        Assert.True(info["isStationary"]!.GetValue<bool>());
        Assert.True(info["webmailAccess"]!["access"]!.GetValue<bool>());
    }

    [Fact]
    public async Task CrewIsRefusedAdminRoutesAndSeesItsOwnAccountInfo()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Account")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Password/PendingResetPassword")).StatusCode);
        Assert.Equal(0, await crew.GetFromJsonAsync<long>("api/v1/Account/Permission/Users"));
        Assert.Equal(3, await crew.GetFromJsonAsync<long>("api/v1/Account/Permission/WebMail"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Rest().GetAsync("api/v1/Account/AccountInfo")).StatusCode);

        var info = (await crew.GetFromJsonAsync<JsonObject>("api/v1/Account/AccountInfo"))!;
        Assert.Equal(7000000003, info["id"]!.GetValue<long>());
        Assert.False(info["isStationary"]!.GetValue<bool>());
        Assert.True(info["approveHire"]!.GetValue<bool>());
        Assert.True(info["webmailAccess"]!["access"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.OK, (await crew.GetAsync("api/v1/Webmail/HasAccess")).StatusCode);

        // Off hire, webmail is closed and the reason is given.
        try
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_HIRE SET HIR_TO = HIR_FROM WHERE USR_USERID = 7000000003"));
            info = (await crew.GetFromJsonAsync<JsonObject>("api/v1/Account/AccountInfo"))!;
            Assert.False(info["webmailAccess"]!["access"]!.GetValue<bool>());
            Assert.Equal("The account is not on hire on this ship.", info["webmailAccess"]!["exception"]!.GetValue<string>());
            Assert.Equal(HttpStatusCode.Forbidden, (await crew.GetAsync("api/v1/Webmail/HasAccess")).StatusCode);
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "UPDATE DV_HIRE SET HIR_TO = TRUNC(get_utc_date()) + 60 WHERE USR_USERID = 7000000003"));
        }
    }

    [Fact]
    public async Task IdThatIsNoNumberOrNotInItsTableIsRefusedBeforeTheAction()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        Assert.Equal(HttpStatusCode.BadRequest, (await crew.PutAsync("api/v1/Hire/Me/:Delete?hireId=abc", null)).StatusCode);
        var missing = await crew.PutAsync("api/v1/Hire/Me/:Delete?hireId=42", null);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("'hireId' not found", (await missing.Content.ReadFromJsonAsync<JsonObject>())!["detail"]!.GetValue<string>());
    }
}
