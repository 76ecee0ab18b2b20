/*
 * Runs the client API host against a cloud stub and checks installation handling: storing and
 * reading back an installation, replacing it with a second one, and activating one from a code,
 * either through the API or from a file present at start. The fixtures differ only in whether an
 * installation is stored before start and whether an activation file is written first. The auth
 * tests check token reuse, forced renewal, back-off after the stub deactivates the installation,
 * and the turn order of AuthCoordinator. Each test class shares one fixture instance through
 * IClassFixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API.Tests;

/// <summary>
/// Tells the base fixture not to store an installation, so the host starts with none until a PUT or
/// an activation supplies one.
/// </summary>
public class NoInstallationFixture : ClientApiFixture
{
    protected override bool StoreInstallation => false;
}

public class InstallationTests(NoInstallationFixture fx) : IClassFixture<NoInstallationFixture>
{
    [Fact]
    public async Task InstallationInfo_is_stored_and_read_back()
    {
        // With no installation stored yet, the name endpoint answers NotFound rather than an empty
        // name.
        Assert.Equal(HttpStatusCode.NotFound, (await fx.Api.GetAsync("InstallationInfo/name")).StatusCode);

        // The anonymous member fx.Identity is serialized under the name Identity, so the body
        // carries the fixture's identity with the shared password.
        var put = await fx.Api.PutAsJsonAsync("InstallationInfo", new { fx.Identity, Password = ClientApiFixture.Password, Name = "Ship Put", BlobStorageLocation = "/b" });
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);

        Assert.Equal("Ship Put", await fx.Api.GetStringAsync("InstallationInfo/name"));
        Assert.Equal(fx.Identity, await fx.Api.GetStringAsync("InstallationInfo/identity"));
        Assert.Equal("/b", await fx.Api.GetStringAsync("InstallationInfo/blobStorageLocation"));
        // The blob location is also served at its own top-level route, with the same value as the
        // InstallationInfo field.
        Assert.Equal("/b", await fx.Api.GetStringAsync("BlobStorageLocation"));
        // The PUT body has no hostname, so a non-empty value shows the API fills it in itself.
        Assert.False(string.IsNullOrEmpty(await fx.Api.GetStringAsync("InstallationInfo/hostname")));
        // The password is kept as Base64 and still signs in with the identity server.
        Assert.False(string.IsNullOrEmpty(await fx.ClientService.GetToken()));
    }

    [Fact]
    public async Task A_second_installation_replaces_the_first_with_its_service_versions_and_keys()
    {
        (await fx.Api.PutAsJsonAsync("InstallationInfo", new { fx.Identity, Password = ClientApiFixture.Password, Name = "Ship One" })).EnsureSuccessStatusCode();
        // Waits for the first installation's LiveLink connection, so the reconnect checked at the
        // end starts from a live connection.
        await fx.WaitForLiveLink();
        await fx.ClientService.PutServiceInformation("1.0.0", "First.Service", "1.0.0", default);
        using (var scope = fx.Services.CreateScope())
        {
            // The repository is resolved inside its own scope rather than from the root provider.
            await scope.ServiceProvider.GetRequiredService<InstallationRepository>().AddRotatingKey("private", "public", RotatingKeyType.MLKEM768);
        }

        // Builds an identity from "ship-" plus the first 8 hex digits of a dashless GUID, for
        // example ship-3f2a9c1b, so every run registers a fresh identity.
        var second = "ship-" + Guid.NewGuid().ToString("N")[..8];
        // The second identity is registered at the stub before the PUT, so it can sign in, and the
        // installationId returned here is compared at the end.
        var registered = await fx.Cloud.PostAsJsonAsync("stub/installations", new { Identity = second, Password = "other", Name = "Ship Two" });
        var secondId = (await registered.Content.ReadFromJsonAsync<JsonObject>())!["installationId"]!.GetValue<string>();
        var put = await fx.Api.PutAsJsonAsync("InstallationInfo", new { Identity = second, Password = "other", Name = "Ship Two" });

        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        Assert.Equal(second, await fx.Api.GetStringAsync("InstallationInfo/identity"));
        // After the replacement, the first installation's service entry is no longer found, and
        // the lookup reports NotFound in Error.
        Assert.Equal(HttpStatusCode.NotFound, (await fx.ClientService.GetServiceInformation("First.Service", default)).Error);
        // The new installation takes the same service name again, and signs in as itself.
        await fx.ClientService.PutServiceInformation("2.0.0", "First.Service", "2.0.0", default);
        Assert.Equal("2.0.0", (await fx.ClientService.GetServiceInformation("First.Service", default)).Value.Version);
        // Polls the stub's request log until a serviceInfo call carries the second identity.
        await ClientApiFixture.WaitFor(async () => (await fx.CloudRequests("/v1/serviceInfo/service")).Any(r => r!["identity"]?.GetValue<string>() == second));

        // LiveLink reconnects as the new installation: its id is read, and a push addressed to it arrives.
        await ClientApiFixture.WaitFor(async () =>
        {
            // The notification is resent on every poll, for up to 60 s, because one sent before
            // LiveLink reconnects as the second identity does not change the name.
            await fx.Cloud.PostAsJsonAsync($"stub/livelink/notify?identity={second}", new { topic = "InstallationChanged", message = "{\"Name\":\"Ship Two Renamed\"}" });
            return await fx.Api.GetStringAsync("InstallationInfo/name") == "Ship Two Renamed";
        }, 60);
        Assert.Equal(secondId, await fx.Api.GetStringAsync("InstallationInfo/installationId"));
    }

    [Fact]
    public async Task UnattendedInstallation_activates_with_a_known_code_only()
    {
        // An unknown code is refused with BadRequest, and the reason is given in the body.
        var refused = await fx.Api.PostAsync("UnattendedInstallation/:activate", new StringContent("no-such-code"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Unknown or used activation code", await refused.Content.ReadAsStringAsync());

        // Registers CODE-1 at the stub with the name "Ship Code"; %20 is the encoded space.
        await fx.Cloud.PostAsync("stub/activationCodes/CODE-1?name=Ship%20Code", null);
        var activated = await fx.ClientService.ActivateUnattendedInstallation("CODE-1", default);

        Assert.Equal("Ship Code", activated.Name);
        // The activation's username becomes the identity of the installation.
        Assert.Equal(activated.Username.ToString(), await fx.Api.GetStringAsync("InstallationInfo/identity"));
        Assert.Equal(activated.InstallationId, await fx.ClientService.GetInstallationId(default));
        Assert.False(string.IsNullOrEmpty(await fx.ClientService.GetToken()));
    }
}

/// <summary>An InstallationActivation file with a known code lies in the working directory at start.</summary>
public class ActivationFileFixture : NoInstallationFixture
{
    /// <summary>
    /// Resolved from the current directory on each read, so the fixture and the test name the same
    /// file.
    /// </summary>
    public static string ActivationFile => Path.Combine(Directory.GetCurrentDirectory(), "InstallationActivation");

    /// <summary>
    /// Registers the code at the stub before writing the file, so the code the host reads at start
    /// is already known.
    /// </summary>
    protected override async Task BeforeStart()
    {
        (await Cloud.PostAsync("stub/activationCodes/FILE-CODE?name=Ship%20File", null)).EnsureSuccessStatusCode();
        await File.WriteAllTextAsync(ActivationFile, "FILE-CODE");
    }
}

public class ActivationFileTests(ActivationFileFixture fx) : IClassFixture<ActivationFileFixture>
{
    [Fact]
    public async Task Activation_file_registers_the_installation_at_start()
    {
        // Polls because the activation from the file may finish only after the host is already up.
        await ClientApiFixture.WaitFor(async () => (await fx.Api.GetAsync("InstallationInfo/name")).IsSuccessStatusCode);

        Assert.Equal("Ship File", await fx.Api.GetStringAsync("InstallationInfo/name"));
        // A successful activation removes the file.
        Assert.False(File.Exists(ActivationFileFixture.ActivationFile));
        Assert.False(string.IsNullOrEmpty(await fx.ClientService.GetToken()));
    }
}

public class AuthTests(ClientApiFixture fx) : IClassFixture<ClientApiFixture>
{
    [Fact]
    public async Task Token_is_reused_until_forced_and_a_deactivated_installation_backs_off()
    {
        // Without force, the cached token is returned again; forceNewToken makes a new one.
        var token = await fx.ClientService.GetToken();
        Assert.Equal(token, await fx.ClientService.GetToken());
        var forced = await fx.ClientService.GetToken(forceNewToken: true);
        Assert.NotEqual(token, forced);

        // Once the stub deactivates the installation, a forced renewal fails with 500 and a
        // generic message.
        await fx.Cloud.PostAsync($"stub/installations/{fx.Identity}/deactivate", null);
        var refused = await fx.Api.GetAsync("ForceNewToken");
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Equal("An error ocurred.", (await refused.Content.ReadFromJsonAsync<JsonObject>())!["messages"]![0]!.GetValue<string>());

        // After that failure, the Token endpoint reports back-off mode in its body; its status
        // code is not checked.
        var backedOff = await fx.Api.GetAsync("Token");
        Assert.Contains("In back off mode", await backedOff.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_released_waiter_signs_in_alone_before_the_next_caller()
    {
        // A new coordinator built from the host's configuration, separate from any instance the
        // host holds.
        var coordinator = new AuthCoordinator(fx.Services.GetRequiredService<IConfiguration>());
        // The first caller takes the turn at once; the second waits until SetAuthComplete releases
        // it.
        await coordinator.StartAuth();
        var waiter = coordinator.StartAuth();
        coordinator.SetAuthComplete();
        await waiter;

        // The waiter now holds the turn, so a new caller waits for its SetAuthComplete.
        var next = coordinator.StartAuth();
        // The delay gives an unblocked call time to finish, so a still-pending next shows that it
        // waits for the released waiter's turn to end.
        await Task.Delay(200);
        Assert.False(next.IsCompleted);
        coordinator.SetAuthComplete();
        await next;
    }
}
