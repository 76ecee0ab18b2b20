/*
 * Runs the ship API's instant-mode REST routes end to end on the shared transmission fixture,
 * where 014 and 027 run as processes beside the in-process ship API. NetworkControl is called with
 * false before sign-in and with true in the finally block, so the second call also runs when an
 * assertion fails. Results are read from REST replies and, for the sync, from the ship API's
 * status tracker; outcomes that arrive later are polled with the fixture's WaitFor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using IxdeTec.Ship.API.Services.Icm;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Transmission.Client.Tests;

[Collection(nameof(TransmissionCollection))]
public class ManualConnectTests(TransmissionFixture fixture)
{
    /// <summary>
    /// Resolved from the hosted ship API's root provider on each access rather than stored in a
    /// field.
    /// </summary>
    private IIcmStatusTracker Tracker => fixture.ShipApi.GetRequiredService<IIcmStatusTracker>();

    /// <summary>
    /// The ship API's instant mode routes, signed in: the client's cloud link state opens the ship's
    /// live connection (online), a sync makes the client run a download check and report it back,
    /// and the activity and connection test come from the client.
    /// </summary>
    [Fact]
    public async Task InstantModeSyncActivityAndConnectionTestGoThroughTheClient()
    {
        try
        {
            await MailTransferTests.NetworkControl(false);
            var (rest, _) = await fixture.SignIn();

            Assert.True((await rest.GetFromJsonAsync<JsonObject>("api/v1/ManualConnect/InstantMode"))!["turnedOn"]!.GetValue<bool>());
            // Online turns true only after 014's live-connection worker has run, so the test polls
            // instead of asserting once.
            await TransmissionFixture.WaitFor(async () =>
                (await rest.GetFromJsonAsync<JsonObject>("api/v1/ManualConnect/InstantMode/Activity"))!["summary"]!["online"]!.GetValue<bool>());

            var sync = await rest.PostAsync("api/v1/ManualConnect/InstantMode/Sync", null);
            Assert.Equal(HttpStatusCode.OK, sync.StatusCode);
            var requestedBy = (await sync.Content.ReadFromJsonAsync<JsonObject>())!["requestedBy"]!.GetValue<string>();
            // Waits until the last sync request has a CheckedAt and names the same user the POST
            // reply returned.
            await TransmissionFixture.WaitFor(() => Task.FromResult(Tracker.GetSnapshot().LastSyncRequest is { Result.CheckedAt: not null } s && s.RequestedBy == requestedBy));
            Assert.Equal("UpToDate", Tracker.GetSnapshot().LastSyncRequest.Result.State);

            var events = (await rest.GetFromJsonAsync<JsonObject>("api/v1/ManualConnect/InstantMode/Activity?view=technical"))!["events"]!.AsArray();
            Assert.Contains(events, e => e!["type"]!.GetValue<string>() == "SyncRequested" && e["user"]!.GetValue<string>() == requestedBy);
            Assert.Contains(events, e => e!["type"]!.GetValue<string>() == "CheckCompleted");

            var test = await rest.PostAsync("api/v1/ManualConnect/InstantMode/ConnectionTest", null);
            var checks = (await test.Content.ReadFromJsonAsync<JsonObject>())!["checks"]!.AsArray();
            // Single throws unless each id occurs exactly once, and each of the five checks must
            // report pass.
            foreach (var id in new[] { "service", "dns", "tcp", "tls", "http2" })
                Assert.Equal("pass", checks.Single(c => c!["id"]!.GetValue<string>() == id)!["status"]!.GetValue<string>());
        }
        finally
        {
            await MailTransferTests.NetworkControl(true);
        }
    }
}
