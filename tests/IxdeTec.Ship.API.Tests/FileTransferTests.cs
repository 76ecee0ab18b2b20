/*
 * Tests the file-transfer endpoints: the byte and message totals of files to and from the ship
 * over a window of days, then create, list, edit and delete of a transfer configuration in each
 * direction. The totals are checked against seeded files and against one extra outgoing file
 * inserted and removed again inside a try/finally. For each direction, a created configuration
 * also shows up in the jobs listing under the same id and drops out of both listings when deleted.
 */
using Dapper;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class FileTransferTests(ShipApiFixture ship)
{
    [Fact]
    public async Task TransfersJobsAndConfigurationsBothWays()
    {
        // The explicit casts on JsonNode values below throw if a field is missing or null.
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");

        // The seeded files of today: 4096 bytes from the ship, 8192 to it.
        Assert.Equal(4096, (long)(await admin.GetFromJsonAsync<JsonObject>("api/v1/FileTransfer/Transfers?days=7&direction=FromShip"))["totalSize"]);
        Assert.Equal(8192, (long)(await admin.GetFromJsonAsync<JsonObject>("api/v1/FileTransfer/Transfers?days=7&direction=ToShip"))["totalSize"]);
        // A second file from the ship, on another day of the window, is counted with the first.
        await ShipApiFixture.Database(db => db.ExecuteAsync(
            "INSERT INTO DV_THIRDPARTYOUTFILE (TOF_VESSELTIME, TOF_FILESIZE, TOF_STATUS) VALUES (TRUNC(get_utc_date()) - 1, 1024, 0)"));
        try
        {
            var fromShip = await admin.GetFromJsonAsync<JsonObject>("api/v1/FileTransfer/Transfers?days=7&direction=FromShip");
            // 4096 seeded bytes plus the inserted 1024 give 5120, over two messages.
            Assert.Equal(5120, (long)fromShip["totalSize"]);
            Assert.Equal(2, (long)fromShip["numberOfMessages"]);
        }
        finally
        {
            // Removes the inserted row by its size of 1024.
            await ShipApiFixture.Database(db => db.ExecuteAsync("DELETE FROM DV_THIRDPARTYOUTFILE WHERE TOF_FILESIZE = 1024"));
        }

        // Eight hex characters of a new GUID keep the names unique on every run.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Each entry holds a direction, the create body and a function building the edit body from
        // a new name; both edit bodies change the path to one ending in "2", which the loop
        // checks.
        var configurations = new (string Direction, object Create, Func<string, object> Edit)[]
        {
            ("FromShip", new { accountId = 7000000002, name = "Logs" + tag, path = "/tmp/out/logs", fileMask = "*.log", emailReceiver = "office@shore.example", emailSubject = "Logs", emailPriority = 1, schedule = 0 },
                name => new { accountId = 7000000002, name, path = "/tmp/out/logs2", fileMask = "*.txt", emailReceiver = "office@shore.example", emailSubject = "Logs", emailPriority = 1, schedule = 0 }),
            ("ToShip", new { accountId = 7000000002, notificationAccountId = 7000000002, name = "Charts" + tag, path = "/tmp/in/charts", emailSubject = "Charts", emailSender = "charts@shore.example" },
                name => new { accountId = 7000000002, notificationAccountId = 7000000002, name, path = "/tmp/in/charts2", emailSubject = "Charts", emailSender = "charts@shore.example", overwriteExisting = true }),
        };
        foreach (var (direction, create, edit) in configurations)
        {
            var url = $"api/v1/FileTransfer/{direction}/Configuration";
            var created = await admin.PostAsJsonAsync(url, create);
            // Puts the response body in the failure message when the call fails.
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
            var id = await created.Content.ReadFromJsonAsync<long>();
            // The new configuration is listed under its id with the name prefix of its direction.
            Assert.Contains(await admin.GetFromJsonAsync<JsonArray>(url), c => (long)c["id"] == id && ((string)c["name"]).StartsWith(direction == "FromShip" ? "Logs" : "Charts"));
            // The configuration also appears among the jobs, with the same id.
            Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/FileTransfer/Jobs"), j => (long)j["id"] == id);

            var edited = await admin.PutAsJsonAsync($"{url}/{id}", edit("Renamed" + tag));
            Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
            // Single throws unless exactly one configuration has the id.
            var configuration = (await admin.GetFromJsonAsync<JsonArray>(url)).Single(c => (long)c["id"] == id);
            Assert.Equal("Renamed" + tag, (string)configuration["name"]);
            // Shows the edit was stored, not just the rename.
            Assert.EndsWith("2", (string)configuration["path"]);

            Assert.True((await admin.DeleteAsync($"{url}/{id}")).IsSuccessStatusCode);
            Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>(url), c => (long)c["id"] == id);
            // Deleting the configuration also removes its job.
            Assert.DoesNotContain(await admin.GetFromJsonAsync<JsonArray>("api/v1/FileTransfer/Jobs"), j => (long)j["id"] == id);
        }
    }
}
