using System.Data.Common;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.Common.Oracle;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Transmission.Client.Tests;

[Collection(nameof(TransmissionCollection))]
public class MailTransferTests(TransmissionFixture fixture)
{
    /// <summary>
    /// An outgoing mail of the crew within their permission carrier's limit (2048 bytes, normal
    /// priority) goes up, is confirmed and its file removed; one over the limit stays.
    /// </summary>
    [Fact]
    public async Task OutgoingMailWithinTheCarrierLimitIsUploadedAndConfirmed()
    {
        try
        {
            await NetworkControl(false);
            var small = await Mail(7100000001, 1200);
            var smallLength = new FileInfo(small).Length;
            var large = await Mail(7100000002, 6000);

            const string refused = "does not pass permission carrier filter";
            await TransmissionFixture.WaitFor(() => Task.FromResult(!File.Exists(small) && fixture.ClientLog.Any(l => l?.Contains(refused) == true)), 90);
            Assert.Equal(3, await Status(7100000001));
            var uploads = (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/transmission/uploads"))!;
            Assert.Contains(uploads, u => u!["length"]!.GetValue<long>() == smallLength && u["verified"]!.GetValue<bool>());
            var largeUpload = fixture.ClientLog.First(l => l?.Contains("OutBoundMailId: 7100000002, UploadId: ") == true).Split("UploadId: ")[1].Split(' ')[0];
            Assert.Contains(fixture.ClientLog, l => l?.Contains(refused) == true && l.Contains(largeUpload));
            Assert.True(File.Exists(large));
            Assert.Equal(7, await Status(7100000002));
        }
        finally
        {
            await Database(db => db.ExecuteAsync("DELETE FROM DV_OUTBOUNDMAIL WHERE OBM_OUTBOUNDMAILID IN (7100000001, 7100000002)"));
            await NetworkControl(true);
        }
    }

    /// <summary>
    /// A mail put in after a periodic offer (the ship API's upload worker runs every 20 s) is
    /// offered at once on a datagram to the service manager's UDP port.
    /// </summary>
    [Fact]
    public async Task ServiceManagerDatagramOffersWaitingMailsAtOnce()
    {
        try
        {
            await NetworkControl(false);
            await Mail(7100000011, 100);
            await TransmissionFixture.WaitFor(() => Task.FromResult(fixture.ClientLog.Any(l => l?.Contains("OutBoundMailId: 7100000011,") == true)), 30);
            await Mail(7100000012, 100);
            using var udp = new UdpClient();
            await udp.SendAsync(new byte[] { 1 }, 1, "127.0.0.1", IxdeTec.Ship.Application.ServiceConstants.ServiceManagerUdpPortNumber);
            await TransmissionFixture.WaitFor(() => Task.FromResult(fixture.ClientLog.Any(l => l?.Contains("OutBoundMailId: 7100000012,") == true)), 10);
        }
        finally
        {
            await Database(db => db.ExecuteAsync("DELETE FROM DV_OUTBOUNDMAIL WHERE OBM_OUTBOUNDMAILID IN (7100000011, 7100000012)"));
            await NetworkControl(true);
        }
    }

    /// <summary>
    /// Offered files are downloaded, verified and moved to the ship's incoming folder; a partial
    /// file that does not match is deleted and fetched again.
    /// </summary>
    [Fact]
    public async Task OfferedFilesAreDownloadedVerifiedAndMoved()
    {
        try
        {
            await NetworkControl(false);
            var replication = RandomBytes(200_000, 1);
            var mail = RandomBytes(1_500, 2);
            var offers = Path.Combine(fixture.ShoreFolder, "offers");
            Directory.CreateDirectory(Path.Combine(offers, "replication"));
            Directory.CreateDirectory(Path.Combine(offers, "mail"));
            // a partial download of other bytes: resumed from its length, it fails the hash
            var partial = Path.Combine(fixture.ClientFolder, "Downloads", "000000000000009001");
            Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
            await File.WriteAllBytesAsync(partial, RandomBytes(70_000, 3));
            await File.WriteAllBytesAsync(Path.Combine(offers, "replication", "9001"), replication);
            await File.WriteAllTextAsync(Path.Combine(offers, "mail", "9002.json"),
                """{"priority":1,"subject":"Voyage orders","sender":"office@shore.example","recipients":[{"id":1,"accountId":7000000003,"address":"crew@ship.example","carrierLevel":3}]}""");
            await File.WriteAllBytesAsync(Path.Combine(offers, "mail", "9002"), mail);
            await fixture.Cloud.PostAsJsonAsync("stub/livelink/notify", new { topic = "Transmission.Client.AvailableMails", message = "" });

            var incoming = Path.Combine(fixture.DataDir, "tempdir", "inb");
            await TransmissionFixture.WaitFor(() => Task.FromResult(
                File.Exists(Path.Combine(incoming, "000000000000009001")) && File.Exists(Path.Combine(incoming, "000000000000009002"))), 90);
            Assert.Equal(replication, await File.ReadAllBytesAsync(Path.Combine(incoming, "000000000000009001")));
            Assert.Equal(mail, await File.ReadAllBytesAsync(Path.Combine(incoming, "000000000000009002")));
            Assert.Contains(fixture.ClientLog, l => l?.Contains("Verification failed. Removing file.") == true);
            Assert.True(File.Exists(Path.Combine(fixture.ShoreFolder, "delivered", "9002")));
        }
        finally
        {
            await NetworkControl(true);
        }
    }

    /// <summary>
    /// With the periodic download check an hour apart, a file offered after 014's first check
    /// comes down on 027's Transmission.Client.AvailableMails notification.
    /// </summary>
    [Fact]
    public async Task AvailableMailsNotificationTriggersADownloadCheck()
    {
        try
        {
            await NetworkControl(false);
            fixture.StopClient();
            var started = DateTime.UtcNow;
            fixture.StartClient(new() { ["BackgroundWorkersOptions__DownloadAvailableFilesWorkerIntervalSeconds"] = "3600" });
            var tracker = fixture.ShipApi.GetRequiredService<IxdeTec.Ship.API.Services.Icm.IIcmStatusTracker>();
            await TransmissionFixture.WaitFor(() => Task.FromResult(tracker.GetSnapshot().LastSuccessfulCheckAt > started));

            var offers = Directory.CreateDirectory(Path.Combine(fixture.ShoreFolder, "offers", "replication")).FullName;
            await File.WriteAllBytesAsync(Path.Combine(offers, "9201"), RandomBytes(10_000, 4));
            await fixture.Cloud.PostAsJsonAsync("stub/livelink/notify", new { topic = "Transmission.Client.AvailableMails", message = "" });
            await TransmissionFixture.WaitFor(() => Task.FromResult(File.Exists(Path.Combine(fixture.DataDir, "tempdir", "inb", "000000000000009201"))));
        }
        finally
        {
            fixture.StopClient();
            fixture.StartClient();
            await NetworkControl(true);
        }
    }

    private static byte[] RandomBytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Network Control on or off (the seed has it on): off, the ship API's current carrier is the
    /// default one, as the upload and download sieves ask for it.
    /// </summary>
    internal static Task NetworkControl(bool enabled) => Database(db => db.ExecuteAsync(
        "UPDATE DV_DUACORECONFIG SET DUA_PRAUTOSTART = :enabled", new { enabled = enabled ? 1 : 0 }));

    /// <summary>A crew mail waiting to go (status 7) with its MIME file in the data folder.</summary>
    private async Task<string> Mail(long id, int bodyLength)
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(fixture.DataDir, "outbox")).FullName, $"{id}.mim");
        var body = new string('x', bodyLength);
        await File.WriteAllTextAsync(file, $"From: crew@ship.example\r\nTo: family@shore.example\r\nSubject: Mail {id}\r\nMIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\n{body}\r\n");
        var size = new FileInfo(file).Length;
        await Database(db => db.ExecuteAsync(@"INSERT INTO DV_OUTBOUNDMAIL (OBM_OUTBOUNDMAILID, VES_VESSELID, USR_USERID, OBM_FROM, OBM_TO, OBM_SUBJECT, OBM_TIME,
            OBM_STATUS, OBM_PRIORITY, OBM_COMPSIZE, OBM_UNCOMPSIZE, OBM_FILENAME)
            VALUES (:id, 7, 7000000003, 'crew@ship.example', 'family@shore.example', :subject, SYSDATE, 7, 1, :size, :size, :file)",
            new { id, subject = $"Mail {id}", size, file }));
        return file;
    }

    private static Task<int> Status(long id) => Database(db => db.ExecuteScalarAsync<int>(
        "SELECT OBM_STATUS FROM DV_OUTBOUNDMAIL WHERE OBM_OUTBOUNDMAILID = :id", new { id }));

    /// <summary>Runs SQL on the ship database, as the ship API reaches it.</summary>
    private static async Task<T> Database<T>(Func<DbConnection, Task<T>> action)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["OracleSettings:Host"] = "127.0.0.1",
            ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
            ["OracleSettings:SID"] = "shipdb",
            ["OracleSettings:Username"] = "g4vessel",
            ["OracleSettings:Password"] = "g4vessel",
        }).Build();
        var services = new ServiceCollection();
        services.AddOracleSupport(configuration);
        await using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<DbConnection>());
    }
}
