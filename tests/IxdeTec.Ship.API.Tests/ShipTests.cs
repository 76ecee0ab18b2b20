/*
 * Drives the ship API over HTTP through the shared fixture. It checks ship identity and feature
 * flags read without sign-in, the antivirus installer served from a folder under the fixture's
 * data directory, MAC vendor lookup, the webmail and internal mail-server routes, and the link
 * status endpoints. Tests that flip database rows set them back in a finally block. The expected
 * ids, names and numbers are the rows the fixture's database already holds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>
/// xUnit gives every class in ShipApiCollection the same ShipApiFixture and does not run them in
/// parallel, so a test that changes shared rows cannot race another test.
/// </summary>
[Collection(nameof(ShipApiCollection))]
public class ShipTests(ShipApiFixture fixture)
{
    /// <summary>
    /// Only the prefix of installationDate is compared, so whatever offset or fraction follows it
    /// in the serialized value does not matter; windowsEdition is checked only for being non-empty.
    /// </summary>
    [Fact]
    public async Task ShipInfoNameAndBasicInfoAreOpenToEveryone()
    {
        var anonymous = fixture.Rest();
        var ship = (await anonymous.GetFromJsonAsync<JsonObject>("api/v1/Ship"))!;
        Assert.Equal(7, ship["id"]!.GetValue<long>());
        Assert.Equal("MV Example", ship["name"]!.GetValue<string>());
        Assert.Equal("1.0.0", ship["version"]!.GetValue<string>());
        Assert.Equal("SER-000007", ship["serial"]!.GetValue<string>());
        Assert.Equal("9074729", ship["imoNumber"]!.GetValue<string>());
        Assert.StartsWith("2024-03-01T00:00:00", ship["installationDate"]!.GetValue<string>());
        Assert.NotEmpty(ship["windowsEdition"]!.GetValue<string>());
        Assert.Equal("MV Example", await anonymous.GetFromJsonAsync<string>("api/v1/Ship/Name"));
        var basic = (await anonymous.GetFromJsonAsync<JsonObject>("api/v1/Ship/BasicInfo"))!;
        Assert.Equal("9074729", basic["imoNumber"]!.GetValue<string>());
    }

    /// <summary>
    /// The flag is read both through the query string and through the route segment. A name with no
    /// row reads as false, not as an error.
    /// </summary>
    [Fact]
    public async Task FeatureFlagsFollowTheirRowAndUnknownFlagsAreOff()
    {
        var anonymous = fixture.Rest();
        Assert.False(await anonymous.GetFromJsonAsync<bool>("api/v1/FeatureFlag?featureFlagName=OAuthDisabled"));
        Assert.False(await anonymous.GetFromJsonAsync<bool>("api/v1/FeatureFlag?featureFlagName=NoSuchFlag"));
        Assert.False(await anonymous.GetFromJsonAsync<bool>("api/v1/FeatureFlag/ImapOutlookMode"));
        // The flag is switched on directly in its table and switched off again in finally, so
        // later tests see it off even when the True assertion fails.
        try
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELFEATUREFLAG SET VFF_ISACTIVE = 1 WHERE VFF_FEATUREFLAGNAME = 'OAuthDisabled'"));
            Assert.True(await anonymous.GetFromJsonAsync<bool>("api/v1/FeatureFlag?featureFlagName=OAuthDisabled"));
        }
        finally
        {
            await ShipApiFixture.Database(db => db.ExecuteAsync("UPDATE DV_VESSELFEATUREFLAG SET VFF_ISACTIVE = 0 WHERE VFF_FEATUREFLAGNAME = 'OAuthDisabled'"));
        }
    }

    /// <summary>
    /// The Antivirus folder is deleted first so the test always starts from "no installer",
    /// whatever an earlier run left behind.
    /// </summary>
    [Fact]
    public async Task AntivirusInstallerInTheDataFolderIsOfferedForDownload()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var folder = Path.Combine(fixture.DataDir, "Antivirus");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Assert.False(await crew.GetFromJsonAsync<bool>("api/v1/Antivirus/Exists"));
        Assert.Equal(HttpStatusCode.NotFound, (await crew.GetAsync("api/v1/Antivirus/:Download")).StatusCode);

        Directory.CreateDirectory(folder);
        // Four known bytes are written so that the download can be compared byte for byte and its
        // Content-Disposition file name checked.
        await File.WriteAllBytesAsync(Path.Combine(folder, "avsetup.exe"), [1, 2, 3, 4]);
        Assert.True(await crew.GetFromJsonAsync<bool>("api/v1/Antivirus/Exists"));
        var download = await crew.GetAsync("api/v1/Antivirus/:Download");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal("avsetup.exe", download.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal([1, 2, 3, 4], await download.Content.ReadAsByteArrayAsync());
        // A fresh client from fixture.Rest() carries no sign-in, so this checks that the Exists
        // route needs one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Rest().GetAsync("api/v1/Antivirus/Exists")).StatusCode);
    }

    [Fact]
    public async Task MacVendorComesFromTheIeeeRegistry()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var vendor = (await crew.GetFromJsonAsync<JsonObject>("api/v1/MacAddress/00-D0-EF-12-34-56/Vendor"))!;
        Assert.Equal("IGT", vendor["vendorName"]!.GetValue<string>());
        // A prefix that has no vendor gives 404, here written with colons instead of dashes.
        Assert.Equal(HttpStatusCode.NotFound, (await crew.GetAsync("api/v1/MacAddress/FF:FF:FF:00:00:00/Vendor")).StatusCode);
    }

    [Fact]
    public async Task WebmailAndInternalShipRoutesServeTheMailServers()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        var info = (await crew.GetFromJsonAsync<JsonObject>("api/v1/Webmail/Info"))!;
        // The webmail link must contain the host and port of the REST address the tests use,
        // followed by the webmail path.
        Assert.Contains($"{new Uri(fixture.RestUrl).Authority}/Ship/Services/Webmail/index.php", info.ToJsonString());

        var anonymous = fixture.Rest();
        Assert.True(await anonymous.GetFromJsonAsync<bool>("InternalShip/SmtpAuthenticationSupport"));
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("InternalShip/Webmail/Configuration")).StatusCode);
        // The username is sent in upper case and still finds the crew account, so the lookup
        // ignores case.
        var user = (await anonymous.GetFromJsonAsync<JsonObject>("InternalShip/Webmail/User?username=CREW@ship.example"))!;
        Assert.True(user["hired"]!.GetValue<bool>());
        Assert.Equal(3, user["permissions"]!["webmail"]!.GetValue<int>());
        // An unknown username gives 404 rather than an empty user.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("InternalShip/Webmail/User?username=nobody@ship.example")).StatusCode);
    }

    [Fact]
    public async Task LinkReportsTheLanvoTecClientsInstallationAndConnection()
    {
        var crew = await fixture.SignedIn("crew@ship.example", "Crew123!");
        // 027 learns its installation id from the cloud shortly after the installation is stored.
        await ShipApiFixture.WaitFor(async () => await crew.GetFromJsonAsync<bool>("api/v1/Link/InstalledAndActivated"));
        // The connection status is polled as well, with 60 passed as WaitFor's second argument;
        // both values only turn true some time after the server starts.
        await ShipApiFixture.WaitFor(async () => await crew.GetFromJsonAsync<bool>("api/v1/Link/ConnectionStatus"), 60);
    }
}
