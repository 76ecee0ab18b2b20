using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using IxdeTec.Ship.API.Services.Icm;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Transmission.Client.Tests;

[Collection(nameof(TransmissionCollection))]
public class LiveConnectionTests(TransmissionFixture fixture)
{
    private IIcmStatusTracker Tracker => fixture.ShipApi.GetRequiredService<IIcmStatusTracker>();

    /// <summary>
    /// 014 opens the stream once 027 has an installation, the ship API takes it as its connected
    /// client, records the live connection and answers TransmissionProtocolInfo (which starts 014's
    /// transfer workers); /ws/status shows it, and stopping 014 closes it there.
    /// </summary>
    [Fact]
    public async Task ClientOpensTheLiveConnectionAndClosingItDisconnects()
    {
        try
        {
            await MailTransferTests.NetworkControl(false);
            var (_, cookies) = await fixture.SignIn();
            using var socket = new ClientWebSocket();
            socket.Options.Cookies = cookies;
            await socket.ConnectAsync(new Uri(fixture.ShipApiRestUrl.Replace("http://", "ws://") + "ws/status"), CancellationToken.None);

            var status = await NextStatus(socket, s => s["Icm"]!["ClientConnected"]!.GetValue<bool>() && s["Status"] != null);
            Assert.Null(status["EndTime"]?.GetValue<DateTime?>());
            await TransmissionFixture.WaitFor(() => Task.FromResult(fixture.ClientLog.Any(l => l?.Contains("[UploadAvailableReplicationsWorker] Worker running") == true)));

            fixture.StopClient();
            status = await NextStatus(socket, s => !s["Icm"]!["ClientConnected"]!.GetValue<bool>());
            Assert.NotNull(status["Icm"]!["ClientDisconnectedAt"]?.GetValue<DateTime?>());
        }
        finally
        {
            if (fixture.Client.HasExited) fixture.StartClient();
            await MailTransferTests.NetworkControl(true);
        }
        await TransmissionFixture.WaitFor(() => Task.FromResult(Tracker.GetSnapshot().ClientConnected));
    }

    /// <summary>The next message of the status socket that meets the condition.</summary>
    private static async Task<JsonObject> NextStatus(ClientWebSocket socket, Func<JsonObject, bool> condition)
    {
        var buffer = new byte[1 << 20];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            var message = await socket.ReceiveAsync(buffer, timeout.Token);
            var status = JsonNode.Parse(buffer.AsSpan(0, message.Count))!.AsObject();
            if (condition(status)) return status;
        }
    }

    /// <summary>The ship API asks the connected client for its activity log and its network checks against the shore.</summary>
    [Fact]
    public async Task ShipApiReadsTheClientsActivityAndConnectionTest()
    {
        await TransmissionFixture.WaitFor(() => Task.FromResult(Tracker.GetSnapshot().ClientConnected));
        var icm = fixture.ShipApi.GetRequiredService<IcmClient>();

        var activity = await icm.GetActivityAsync(false, 50, 0, false, false, CancellationToken.None);
        Assert.Contains(activity.Events, e => e.Type == "ServiceConnected");

        var test = await icm.RunConnectionTestAsync(CancellationToken.None);
        Assert.NotNull(test);
        Assert.Equal(["dns", "tcp", "tls", "http2"], test.Checks.Select(c => c.Id));
        Assert.All(test.Checks, c => Assert.Equal("pass", c.Status));
    }
    /// <summary>
    /// A download in progress (the shore holding it after its first chunk) shows in the ship API's
    /// status with the bytes received, and leaves it once it is done.
    /// </summary>
    [Fact]
    public async Task TransferProgressReachesTheShipApi()
    {
        var hold = Path.Combine(fixture.ShoreFolder, "hold");
        try
        {
            await MailTransferTests.NetworkControl(false);
            var offers = Directory.CreateDirectory(Path.Combine(fixture.ShoreFolder, "offers", "replication")).FullName;
            await File.WriteAllTextAsync(hold, "");
            await File.WriteAllBytesAsync(Path.Combine(offers, "9101"), new byte[300_000]);

            await TransmissionFixture.WaitFor(() => Task.FromResult(Tracker.GetSnapshot().Transfers.Any(t => t.BytesDone == 65536)));
            var transfer = Tracker.GetSnapshot().Transfers.Single();
            Assert.Equal(("download", "replication"), (transfer.Direction, transfer.Kind));

            File.Delete(hold);
            await TransmissionFixture.WaitFor(() => Task.FromResult(File.Exists(Path.Combine(fixture.DataDir, "tempdir", "inb", "000000000000009101"))));
            await TransmissionFixture.WaitFor(() => Task.FromResult(Tracker.GetSnapshot().Transfers.Count == 0));
        }
        finally
        {
            File.Delete(hold);
            await MailTransferTests.NetworkControl(true);
        }
    }
}
