/*
 * Starts the 009 program through LinkTransferFixture, switches the active carrier through 027, and
 * checks both the transfer task HTTP API and what the cloud received for each topic. Topics carry
 * a fresh Guid because the fixture and its cloud are shared by all tests in the class. Most tests
 * start 009 in a new folder. The journal tests reuse one folder across two runs, so they can check
 * what survives a restart and how the start-up cleanup treats the stored data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.Tests;

namespace MidaTec.Tests;

public class LinkTransferTests(LinkTransferFixture fx) : IClassFixture<LinkTransferFixture>
{
    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Polls the cloud until a payload for the topic has arrived and returns it. The assignment
    /// inside the lambda keeps the value from the last successful poll. SingleOrDefault throws if
    /// more than one payload came for the topic.
    /// </summary>
    private async Task<JsonObject> WaitForPayload(string topic)
    {
        JsonObject payload = null;
        await ClientApiFixture.WaitFor(async () => (payload = (await fx.Received(topic)).SingleOrDefault()?.AsObject()) != null);
        return payload;
    }

    [Fact]
    public async Task Transfer_task_api_queues_reports_and_cancels()
    {
        using var linkTransfer = await fx.StartLinkTransfer(LinkTransferFixture.NewFolder());
        await fx.SetCarrier(linkTransfer, fx.CarrierA);
        var topic = "api-" + Guid.NewGuid().ToString("N");

        // Post removes each header it is given and adds it back only when the value is not null,
        // so ("name", null) sends the request without that header.
        async Task Refused(string message, params (string, string)[] headers)
        {
            var response = await linkTransfer.Post(topic, "text/plain", Text("x"), headers);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }
        await Refused("No Garrato LinkTransfer version present", ("Garrato-Transfer-Version", null));
        await Refused("Unknown Garrato LinkTransfer version", ("Garrato-Transfer-Version", "2"));
        await Refused("No Garrato LinkTransfer topic present", ("Garrato-Transfer-Topic", null));
        // A whitelist holding only Guid.Empty, with unknown carriers blocked, leaves no carrier
        // the task could ever use, so 009 refuses the task at once.
        await Refused("No matching carriers", ("Garrato-Transfer-Carrier-Whitelist", Guid.Empty.ToString()), ("Garrato-Transfer-Carrier-BlockUnknown", "True"));
        Assert.Equal(HttpStatusCode.NotFound, (await linkTransfer.Http.GetAsync("api/transfertask/" + Guid.NewGuid())).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await linkTransfer.Http.DeleteAsync("api/transfertask/" + Guid.NewGuid())).StatusCode);

        // Both wait for carrier B; the first is cancelled while it waits.
        var onB = ("Garrato-Transfer-Carrier-Whitelist", fx.CarrierB.ToString());
        // The active carrier is A and this task allows only B, so it stays queued and can still be
        // cancelled.
        var cancelled = await linkTransfer.PostTask(topic, "text/plain", Text("cancel me"), onB);
        Assert.Equal("In progress", await linkTransfer.Status(cancelled));
        Assert.Equal(HttpStatusCode.OK, (await linkTransfer.Http.DeleteAsync("api/transfertask/" + cancelled)).StatusCode);
        // A second DELETE of the same id gives 404, so the first one already removed the task from
        // what the API knows.
        Assert.Equal(HttpStatusCode.NotFound, (await linkTransfer.Http.DeleteAsync("api/transfertask/" + cancelled)).StatusCode);
        var sent = await linkTransfer.PostTask(topic, "text/plain", Text("send me"), onB);
        Assert.Equal("In progress", await linkTransfer.Status(sent));

        await fx.SetCarrier(linkTransfer, fx.CarrierB);
        // WaitForPayload expects exactly one payload on the topic, so this also shows that the
        // cancelled task did not go out once B became active.
        Assert.Equal("send me", (await WaitForPayload(topic))["text"]!.GetValue<string>());
        await ClientApiFixture.WaitFor(async () => await linkTransfer.Status(sent) == "Complete");
        Assert.Equal("In progress", await linkTransfer.Status(cancelled));
    }

    [Fact]
    public async Task Tasks_go_out_byte_for_byte_on_the_carriers_they_allow()
    {
        using var linkTransfer = await fx.StartLinkTransfer(LinkTransferFixture.NewFolder());
        await fx.SetCarrier(linkTransfer, fx.CarrierA);
        // One suffix for all topics in this test, so payloads from other tests or earlier runs
        // cannot match.
        var id = Guid.NewGuid().ToString("N");

        // Waits for carrier B while the others go out on A.
        var onlyB = await linkTransfer.PostTask("b-" + id, "text/plain", Text("for B"), ("Garrato-Transfer-Carrier-Whitelist", fx.CarrierB.ToString()));
        // 21 characters repeated 200 times gives 4200 bytes of highly repetitive text, which
        // deflates well. The mime therefore becomes text/plain+zip, while the text field still
        // holds the original text.
        var text = string.Concat(Enumerable.Repeat("all work and no play ", 200));
        await linkTransfer.PostTask("text-" + id, "text/plain", Text(text));
        await linkTransfer.PostTask("json-" + id, "application/json", Text("{}"));
        // The byte cast wraps, for example i = 37 gives 259, stored as 3. This gives 1024 bytes
        // that are not valid text, and they arrive base64-encoded in the data field instead of
        // text.
        var binary = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
        await linkTransfer.PostTask("bin-" + id, "application/octet-stream", binary);

        var deflated = await WaitForPayload("text-" + id);
        Assert.Equal("text/plain+zip", deflated["mime"]!.GetValue<string>());
        Assert.Equal(text, deflated["text"]!.GetValue<string>());
        // Deflating two bytes makes them longer, so they go as they are.
        var json = await WaitForPayload("json-" + id);
        Assert.Equal("application/json", json["mime"]!.GetValue<string>());
        Assert.Equal("{}", json["text"]!.GetValue<string>());
        var bytes = await WaitForPayload("bin-" + id);
        Assert.Equal("application/octet-stream", bytes["mime"]!.GetValue<string>());
        Assert.Equal(Convert.ToBase64String(binary), bytes["data"]!.GetValue<string>());

        // While A is active, the task limited to B has sent nothing and is still pending.
        Assert.Empty(await fx.Received("b-" + id));
        Assert.Equal("In progress", await linkTransfer.Status(onlyB));
        await fx.SetCarrier(linkTransfer, fx.CarrierB);
        Assert.Equal("for B", (await WaitForPayload("b-" + id))["text"]!.GetValue<string>());

        // On an unknown carrier only tasks that allow it go out; they are taken in order.
        await fx.SetCarrier(linkTransfer, Guid.Empty);
        // BlockUnknown keeps this task back while no carrier is known, even though no whitelist is
        // given.
        var known = await linkTransfer.PostTask("known-" + id, "text/plain", Text("known carriers only"), ("Garrato-Transfer-Carrier-BlockUnknown", "True"));
        await linkTransfer.PostTask("any-" + id, "text/plain", Text("any carrier"));
        await WaitForPayload("any-" + id);
        Assert.Equal("In progress", await linkTransfer.Status(known));
        Assert.Empty(await fx.Received("known-" + id));
        await fx.SetCarrier(linkTransfer, fx.CarrierA);
        await WaitForPayload("known-" + id);
    }

    [Fact]
    public async Task Journals_bring_pending_tasks_back_after_a_restart_and_quarantine_a_damaged_file()
    {
        var folder = LinkTransferFixture.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "journals"));
        // A three-byte file that cannot be read as a journal. At start 009 moves it aside as
        // journal.9-<suffix>.bad instead of loading it.
        await File.WriteAllBytesAsync(Path.Combine(folder, "journals", "journal.9"), [1, 2, 3]);
        var topic = "replay-" + Guid.NewGuid().ToString("N");

        // First run without a LanvoTec client: no carrier, nothing is sent.
        Guid pending, cancelled;
        // The client URL is a free port with nothing listening, so this run never learns a carrier
        // and both tasks stay in the journals.
        using (var offline = await new LinkTransferProcess(folder, $"http://localhost:{TestRun.FreePort()}").Start())
        {
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "journals"), "journal.9-*.bad"));
            Assert.False(File.Exists(Path.Combine(folder, "journals", "journal.9")));
            pending = await offline.PostTask(topic, "text/plain", Text("kept on disk"));
            cancelled = await offline.PostTask(topic, "text/plain", Text("cancelled"));
            Assert.Equal(HttpStatusCode.OK, (await offline.Http.DeleteAsync("api/transfertask/" + cancelled)).StatusCode);
            // Stop sends SIGTERM, so the process shuts down as it would under a service manager
            // and leaves its journals as they are after a normal stop.
            await offline.Stop();
        }

        // Second run with 027 on carrier A: the tasks were queued for the unknown carrier only.
        await fx.Carriers.SetActiveCarrier(fx.CarrierA, "Sat A");
        // Reports are filtered by this time, because the shared 027 also keeps reports from
        // earlier runs and tests.
        var started = DateTime.UtcNow;
        using var linkTransfer = await fx.StartLinkTransfer(folder);
        await linkTransfer.WaitForOutput($"current carrier: {fx.CarrierA}");
        Assert.Equal("In progress", await linkTransfer.Status(pending));
        // The cancelled task is not brought back by the replay, so its id is unknown to the new
        // process.
        Assert.Equal(HttpStatusCode.NotFound, (await linkTransfer.Http.GetAsync("api/transfertask/" + cancelled)).StatusCode);

        // Its status report counts the replayed task as pending.
        JsonNode report = null;
        await ClientApiFixture.WaitFor(async () => (report = (await fx.Api.GetFromJsonAsync<JsonArray>("service/status"))!
            .FirstOrDefault(r => r!["service"]!.GetValue<string>() == "Link Transfer" && r["updated"]!.GetValue<DateTime>() >= started)) != null);
        Assert.Equal(1, report!["statusReport"]!["Number of pending transfer tasks"]!.GetValue<int>());
        Assert.Equal(0, report["statusReport"]!["Number of sent transfer tasks"]!.GetValue<int>());

        // Only a switch to the unknown carrier lets the replayed task go out, since it was queued
        // for that carrier.
        await fx.SetCarrier(linkTransfer, Guid.Empty);
        Assert.Equal("kept on disk", (await WaitForPayload(topic))["text"]!.GetValue<string>());
        await ClientApiFixture.WaitFor(async () => await linkTransfer.Status(pending) == "Complete");
    }

    [Fact]
    public async Task Cleanup_deletes_the_oldest_journal_past_300_MB()
    {
        var folder = LinkTransferFixture.NewFolder();
        var journals = Path.Combine(folder, "journals");
        // Nothing listens on this port, so neither run sends anything and all 150 tasks stay on
        // disk.
        var offlineClient = $"http://localhost:{TestRun.FreePort()}";
        try
        {
            // 150 tasks of 2.1 MB: 100 entries in journal.1 (210 MB), 50 in journal.2 (105 MB).
            var payload = new byte[2_100_000];
            using (var first = await new LinkTransferProcess(folder, offlineClient).Start())
            {
                for (var i = 0; i < 150; i++) await first.PostTask("bulk", "application/octet-stream", payload);
                await first.Stop();
            }
            // Exactly two journal files means the first run split the tasks over journal.1 and
            // journal.2.
            Assert.Equal(["journal.1", "journal.2"], Directory.GetFiles(journals).Select(Path.GetFileName).Order());

            // The cleanup right after the start counts the newest journals first and deletes the
            // one that passes 300 MB; the newest 100 tasks stay.
            using var second = await new LinkTransferProcess(folder, offlineClient).Start();
            // Counting newest first, journal.2 gives 105 MB and journal.1 brings the total to 315
            // MB, past the 300 MB limit, so the cleanup deletes journal.1.
            await second.WaitForOutput("More than 300Mb of data stored");
            var sizes = Directory.GetFiles(journals).Sum(file => new FileInfo(file).Length);
            // What stays must be under the limit but still hold about the newest 100 tasks of 2.1
            // MB, which is 210 MB.
            Assert.InRange(sizes, 200_000_000, 300_000_000);
        }
        finally
        {
            // Removes the roughly 315 MB written by the test, even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Status_goes_to_the_client_every_minute_and_a_stop_does_not_wait_for_it()
    {
        // Only a report newer than this start counts, since the shared 027 may still hold reports
        // from other tests.
        var started = DateTime.UtcNow;
        using var linkTransfer = await fx.StartLinkTransfer(LinkTransferFixture.NewFolder());
        await ClientApiFixture.WaitFor(async () => (await fx.Api.GetFromJsonAsync<JsonArray>("service/status"))!
            .Any(r => r!["service"]!.GetValue<string>() == "Link Transfer" && r["updated"]!.GetValue<DateTime>() >= started
                      && r["statusReport"]!["Number of pending transfer tasks"] != null));

        // The report loop now sleeps for 60 s; the host's 30 s shutdown timeout must not be what ends it.
        Assert.True(await linkTransfer.Stop() < TimeSpan.FromSeconds(15));
    }
}
