/*
 * Tests outbound mail approval and the mail listings. NewMailNeedingApproval writes a MIME message
 * with one attachment into the API's data folder and inserts an outbound mail row that points at
 * that file, so the API can open both. The approval test then views, approves and rejects such
 * mails as administrator and as crew member. The listing test reads mails by date range and by
 * days from several routes. It also removes one permission row of group 7000000002 for a moment
 * and puts it back in a finally block, even when the check fails.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using MimeKit;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class MailTests(ShipApiFixture ship)
{
    /// <summary>An outbound mail of the crew member, waiting for approval: its MIME file (with an attachment) and its row.</summary>
    private async Task<long> NewMailNeedingApproval(string subject, byte[] attachment)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Carl Crew", "crew@ship.example"));
        message.To.Add(new MailboxAddress("Family", "family@shore.example"));
        message.Subject = subject;
        var body = new BodyBuilder { TextBody = "Hello from the ship" };
        body.Attachments.Add("report.bin", attachment, new ContentType("application", "octet-stream"));
        message.Body = body.ToMessageBody();
        // The data folder is created when missing, and each mail gets a file named by a new GUID,
        // so no two mails share a file.
        Directory.CreateDirectory(ship.DataDir);
        var file = Path.Combine(ship.DataDir, Guid.NewGuid().ToString("N") + ".mim");
        await message.WriteToAsync(file);

        return await ShipApiFixture.Database(async db =>
        {
        // Ids are the sequence value offset by 7000000000; a sequence value of 5 gives 7000000005.
        var id = await db.ExecuteScalarAsync<long>("SELECT 7000000000 + DV_OUTBOUNDMAIL_SEQ.NEXTVAL FROM DUAL");
        // The row is inserted with status 14, the state the approval lists are then checked to
        // include. Both the compressed and uncompressed size are set to the length of the written
        // file.
        await db.ExecuteAsync(@"INSERT INTO DV_OUTBOUNDMAIL (OBM_OUTBOUNDMAILID, VES_VESSELID, USR_USERID, OBM_FROM, OBM_TO, OBM_SUBJECT, OBM_TIME,
            OBM_STATUS, OBM_PRIORITY, OBM_COMPSIZE, OBM_UNCOMPSIZE, OBM_FILENAME)
            VALUES (:id, 7, 7000000003, 'crew@ship.example', 'family@shore.example', :subject, :time, 14, 1, :size, :size, :file)",
            new { id, subject, time = DateTime.UtcNow, size = new FileInfo(file).Length, file });
        return id;
        });
    }

    [Fact]
    public async Task OutboundMailsAreViewedApprovedAndRejected()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        var crew = await ship.SignedIn("crew@ship.example", "Crew123!");
        // 3000 bytes of i*7 cut to a byte, so index 40 gives 280, which wraps to 24. The
        // attachment thus spans many byte values and is compared exactly after download.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        var first = await NewMailNeedingApproval("Photos", bytes);
        // The second mail also waits for approval, and the crew member's own pending list shows
        // it.
        var second = await NewMailNeedingApproval("Letter", [1, 2, 3]);

        var needsApproval = await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/NeedsApproval");
        Assert.Contains(needsApproval, m => (long)m["id"] == first);
        Assert.Contains(await crew.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Me/Pending"), m => (long)m["id"] == second);

        var open = await admin.GetFromJsonAsync<JsonObject>($"api/v1/Mail/FromShip/ViewMailForApproval?mailId={first}");
        Assert.Equal("Photos", (string)open["subject"]);
        Assert.Equal("Hello from the ship", ((string)open["text"]).Trim());
        Assert.Equal("family@shore.example", (string)open["receivers"][0]["address"]);
        Assert.Equal("report.bin", (string)open["attachments"].AsArray().Single()["filename"]);
        var attachment = await admin.GetAsync($"api/v1/Mail/FromShip/Attachment?mailId={first}&attachmentName=report.bin");
        Assert.Equal(bytes, await attachment.Content.ReadAsByteArrayAsync());
        // An unknown attachment name and an unknown mail id both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/v1/Mail/FromShip/Attachment?mailId={first}&attachmentName=other.bin")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/v1/Mail/FromShip/ViewMailForApproval?mailId=1")).StatusCode);

        // Approved: queued to be sent; rejected: neither waiting for approval nor queued.
        Assert.Equal(1, await (await admin.PutAsync($"api/v1/Mail/FromShip/:Approve?mailIds={first}&mailIds=1", null)).Content.ReadFromJsonAsync<int>());
        Assert.Equal(1, await (await admin.PutAsync($"api/v1/Mail/FromShip/:RejectApproval?mailIds={second}", null)).Content.ReadFromJsonAsync<int>());
        needsApproval = await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/NeedsApproval");
        Assert.DoesNotContain(needsApproval, m => (long)m["id"] == first || (long)m["id"] == second);
        var pending = await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Pending");
        Assert.Contains(pending, m => (long)m["id"] == first);
        Assert.DoesNotContain(pending, m => (long)m["id"] == second);
        var count = await admin.GetFromJsonAsync<int>("api/v1/Mail/FromShip/CountPending");
        // CountPending must agree with the length of the pending list read just before.
        Assert.Equal(pending.Count, count);

        // A queued mail can still be stopped; a rejected one is not approved afterwards.
        Assert.Equal(1, await (await admin.PutAsync($"api/v1/Mail/FromShip/:RejectMail?mailIds={first}", null)).Content.ReadFromJsonAsync<int>());
        // Rejecting approval of the already rejected mail changes nothing, so the count is 0.
        Assert.Equal(0, await (await admin.PutAsync($"api/v1/Mail/FromShip/:RejectApproval?mailIds={second}", null)).Content.ReadFromJsonAsync<int>());
        Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Pending"), m => (long)m["id"] == first);
        Assert.DoesNotContain(await crew.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Me/Pending"), m => (long)m["id"] == first || (long)m["id"] == second);
    }

    [Fact]
    public async Task SentAndReceivedMailsAreListed()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        var captain = await ship.SignedIn("captain@ship.example", "Captain123!");
        // Dates are sent as yyyy-MM-dd and run from three days ago to tomorrow, so mails sent
        // today fall inside the range.
        var from = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd");
        var to = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd");

        // Through 003's dispatcher.
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>($"api/v1/Mail/FromShip/Mail?From={from}&To={to}"), m => (string)m["subject"] == "Noon report");
        // Without To the range is open at its end, and the mail is still found.
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>($"api/v1/Mail/FromShip/Mail?From={from}"), m => (string)m["subject"] == "Noon report");
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Summary?days=7"), m => (string)m["subject"] == "Noon report");
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>($"api/v1/Mail/ToShip/Mail?From={from}&To={to}"), m => (string)m["subject"] == "Voyage orders");
        // Through MediatR.
        Assert.Contains(await captain.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Me/Mail?days=7"), m => (string)m["subject"] == "Noon report");
        Assert.Contains(await captain.GetFromJsonAsync<JsonArray>("api/v1/Mail/ToShip/Me/Mail?days=7"), m => (string)m["subject"] == "Voyage orders");
        Assert.NotEmpty(await captain.GetFromJsonAsync<JsonArray>("api/v1/Mail/FromShip/Me/Summary?days=7"));
        Assert.NotEmpty(await captain.GetFromJsonAsync<JsonArray>("api/v1/Mail/ToShip/Me/Summary?days=7"));
        Assert.NotEmpty(await admin.GetFromJsonAsync<JsonArray>("api/v1/Mail/ToShip/Summary?days=7"));
        // The Crew group needs approval; the answer is the same for every user.
        Assert.True(await captain.GetFromJsonAsync<bool>("api/v1/Mail/NeedsApproval"));

        // Officers who may view outbound mail but not inbound mail still list the mail sent from the ship.
        await ShipApiFixture.Database(db => db.ExecuteAsync("DELETE FROM DV_PERMISSIONFUNCTION WHERE USG_USERGROUPID = 7000000002 AND FUN_FUNCTIONID = 13"));
        try
        {
            // The captain signs in again after the row is deleted, and this check runs with that
            // new session.
            var outboundOnly = await ship.SignedIn("captain@ship.example", "Captain123!");
            Assert.Contains(await outboundOnly.GetFromJsonAsync<JsonArray>($"api/v1/Mail/FromShip/Mail?From={from}&To={to}"), m => (string)m["subject"] == "Noon report");
        }
        finally
        {
            // The row is inserted again even when the check above fails, so the permission is
            // present for later tests.
            await ShipApiFixture.Database(db => db.ExecuteAsync(
                "INSERT INTO DV_PERMISSIONFUNCTION (USG_USERGROUPID, USR_USERID, FUN_FUNCTIONID, PEF_ALLOWTYPE) VALUES (7000000002, NULL, 13, 1)"));
        }
    }
}
