/*
 * Runs scheduled jobs through the shared fixture and checks what they leave in the application
 * store and the database. The configuration test encrypts a cloud configuration and pushes it to
 * the stub. PutConfig then keeps sending ConfigChanged until the link client serves the same
 * ciphertext, so GetConfigJob always reads the new version. The test checks the OpenIddict
 * application that results and its password grant, then pushes an empty configuration to remove
 * it. The key test publishes a new RSA public key as a JWKS and expects the job to store that
 * exact string for the issuer, and the retention test expects only the older of two seeded
 * activity rows to be deleted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using LanvoTec.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;

namespace BranoLin.Client.Tests;

/// <summary>022's Quartz jobs.</summary>
[Collection("identity provider")]
public class JobsTests(IdentityProviderFixture fx)
{
    [Fact]
    public async Task GetConfigJob_turns_the_cloud_apps_into_applications_and_deletes_removed_ones()
    {
        // The configuration is keyed by this id, and the test expects the created application to
        // carry it as its Id.
        var appId = Guid.NewGuid();
        var clientId = Guid.NewGuid();
        // PutConfig returns only once this configuration is being served, so the job run next
        // cannot read an older cached one.
        await PutConfig(new JsonObject
        {
            [appId.ToString()] = new JsonObject
            {
                ["id"] = appId,
                ["applicationConfiguration"] = new JsonObject
                {
                    ["appIntegrationBasicInfoDto"] = new JsonObject
                    {
                        ["appName"] = "Crew App",
                        ["userActivityAuditEnabled"] = true,
                        ["accessAssignment"] = new JsonObject { ["accessibleByEveryone"] = true },
                    },
                    ["oidcBasicInfoDto"] = new JsonObject
                    {
                        ["clientId"] = clientId,
                        ["grantTypes"] = new JsonArray("password", "authorization_code"),
                        ["signInRedirectUrls"] = new JsonArray("http://localhost/crew/callback"),
                        ["signOutRedirectUrls"] = new JsonArray(),
                    },
                    ["clientSecret"] = "crew-secret",
                },
            },
        });

        await fx.RunJob("GetConfigJob");

        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
            // The manager returns object, so the cast is needed to read the entity's own
            // properties such as UserCreated and UserActivityAuditEnabled.
            var app = (AccessApplication)await manager.FindByClientIdAsync(clientId.ToString());
            Assert.NotNull(app);
            Assert.Equal(appId, app.Id);
            Assert.True(app.UserCreated);
            Assert.True(app.UserActivityAuditEnabled);
            Assert.Equal("Crew App", app.DisplayName);
            Assert.Equal(OpenIddictConstants.ClientTypes.Confidential, app.ClientType);
            Assert.True(await manager.ValidateClientSecretAsync(app, "crew-secret"));
            // Only the password grant's permission is asserted; the configured authorization_code
            // grant is not checked here.
            Assert.True(await manager.HasPermissionAsync(app, OpenIddictConstants.Permissions.GrantTypes.Password));
            Assert.True(await manager.ValidateRedirectUriAsync(app, "http://localhost/crew/callback"));
        }

        // The app's password grant signs in a ship account through the Ship API.
        using (var http = new HttpClient { BaseAddress = new Uri(fx.Url) })
        {
            // Only the password varies between the accepted and the refused attempt, so a refusal
            // can come only from the credentials.
            FormUrlEncodedContent PasswordGrant(string password) => new(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["client_id"] = clientId.ToString(), ["client_secret"] = "crew-secret",
                ["username"] = "crew@ship.example", ["password"] = password, ["scope"] = "openid email profile",
            });
            var granted = await http.PostAsync("connect/token", PasswordGrant("Crew123!"));
            Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
            Assert.NotNull((await granted.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]);
            // A wrong password must come back as a 400 with the OAuth error invalid_grant, not as
            // a server error.
            var refused = await http.PostAsync("connect/token", PasswordGrant("wrong"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("invalid_grant", (string)(await refused.Content.ReadFromJsonAsync<JsonObject>())!["error"]);
        }

        // The app is removed in the cloud: 027 hands out the new configuration after the
        // ConfigChanged notice, and the next run deletes the application.
        await PutConfig(new JsonObject());
        // The application exists from the first run, so this run's configuration without its id
        // must make the job delete it.
        await fx.RunJob("GetConfigJob");
        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
            Assert.Null(await manager.FindByClientIdAsync(clientId.ToString()));
        }
    }

    [Fact]
    public async Task RefreshCrewAuthKeysJob_stores_the_issuers_keys()
    {
        // Only the public parameters are exported below, so the published JWKS holds no private
        // key material.
        using var rsa = RSA.Create(2048);
        var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(rsa.ExportParameters(false)) { KeyId = "k1" });
        // The JWKS string is built by hand so that the stored value can be compared with it
        // exactly at the end.
        var jwks = JsonSerializer.Serialize(new { keys = new[] { new { kty = jwk.Kty, kid = jwk.Kid, n = jwk.N, e = jwk.E, alg = "RS256", use = "sig" } } });
        (await fx.Cloud.PutAsync("stub/crewauth/jwks", new StringContent(jwks))).EnsureSuccessStatusCode();

        await fx.RunJob("RefreshCrewAuthKeysJob");

        await using var scope = fx.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The key set is looked up by issuer, the cloud base URL plus crewauth; SingleAsync also
        // fails if more than one set was stored for that issuer.
        var stored = await db.CrewAuthKeySets.SingleAsync(x => x.Issuer == fx.CloudUrl + "crewauth");
        // Equal raw strings show that the job stores the fetched document unchanged.
        Assert.Equal(jwks, stored.Jwks);
    }

    [Fact]
    public async Task DeleteHistoricalUserActivityJob_removes_rows_older_than_the_retention()
    {
        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The two rows are 31 and 29 days old, so the job's cut-off must fall between them for
            // the asserts to pass.
            db.UserActivities.Add(new UserActivity { Timestamp = DateTime.UtcNow.AddDays(-31), Details = "{}", User = new UserActivityUser { Email = "old@ship" } });
            db.UserActivities.Add(new UserActivity { Timestamp = DateTime.UtcNow.AddDays(-29), Details = "{}", User = new UserActivityUser { Email = "recent@ship" } });
            await db.SaveChangesAsync();
        }

        await fx.RunJob("DeleteHistoricalUserActivityJob");

        await using (var scope = fx.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Other tests share this database, so the check looks only for these two emails
            // instead of counting rows.
            var emails = await db.UserActivities.Select(x => x.User.Email).ToListAsync();
            Assert.DoesNotContain("old@ship", emails);
            Assert.Contains("recent@ship", emails);
        }
    }

    /// <summary>
    /// Puts the encrypted GarratoDorranoOnPrem configuration into the cloud and waits until 027
    /// serves it (a ConfigChanged notice clears 027's cache).
    /// </summary>
    private async Task PutConfig(JsonObject config)
    {
        // The served body is later compared against this ciphertext, so encrypting once here fixes
        // the exact string to wait for.
        var body = CredentialEncryption.Encrypt(config.ToJsonString());
        (await fx.Cloud.PutAsync("stub/config/GarratoDorranoOnPrem", new StringContent(body))).EnsureSuccessStatusCode();
        // WaitFor repeats the check below until it returns true, with 60 passed as its limit.
        await IdentityProviderFixture.WaitFor(async () =>
        {
            // The notice is sent again on every attempt, so one lost or early notice cannot stall
            // the wait; the 300 ms pause gives it time to clear the cache before the read.
            await fx.Cloud.PostAsJsonAsync("stub/livelink/notify", new { topic = "GarratoDorranoOnPrem.ConfigChanged", message = "changed" });
            await Task.Delay(300);
            // Comparing encrypted strings means only the configuration just put counts as served,
            // not an older one.
            return await fx.LinkClient.GetStringAsync("config/service/GarratoDorranoOnPrem") == body;
        }, 60);
    }
}
