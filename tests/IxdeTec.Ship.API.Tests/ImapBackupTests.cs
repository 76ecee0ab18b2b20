/*
 * Runs a real backup and restore of the IMAP store through the StartPack process. Each test
 * instance starts StartPack on its own temporary backup directory and kills it afterwards.
 * InitializeAsync waits for StartPack's first output line before any request is made, and Messages
 * follows the WebSocket routes that report backup state and restore progress. The test writes a
 * message file into the store folder read from the database, backs it up, deletes the file,
 * restores it from the listed archive and compares the content. It then stops StartPack itself to
 * check what the API answers when the service is down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>
/// Backup and restore through the IMAP backup service stand-in (stubs/StartPack, started as README
/// does, on its fixed port 4535) on the IMAP store of the ship database.
/// </summary>
[Collection(nameof(ShipApiCollection))]
public class ImapBackupTests(ShipApiFixture ship) : IAsyncLifetime
{
    private Process _startPack;
    /// <summary>
    /// A fresh temporary directory for each test class instance, handed to StartPack as its backup
    /// directory.
    /// </summary>
    private readonly string _backupDir = Directory.CreateTempSubdirectory("startpack-").FullName;

    public async Task InitializeAsync()
    {
        var startPackBin = TestRun.ProgramFolder("stubs/StartPack");
        var start = new ProcessStartInfo("dotnet", $"StartPack.dll --backup-dir {_backupDir}") { WorkingDirectory = startPackBin, RedirectStandardOutput = true };
        // StartPack is pointed at the same database port as the tests, falling back to 5433 when
        // SHIPDB_PORT is not set.
        start.Environment["SHIPDB_PORT"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433";
        _startPack = Process.Start(start);
        await _startPack.StandardOutput.ReadLineAsync(); // "StartPack on ..." once it listens
    }

    public Task DisposeAsync()
    {
        _startPack.Kill();
        _startPack.WaitForExit();
        return Task.CompletedTask;
    }

    /// <summary>The JSON messages a WebSocket route sends to the signed-in administrator, until it closes or one is the last wanted.</summary>
    private async Task<List<JsonObject>> Messages(string path, Func<JsonObject, bool> last)
    {
        // A new login is made for every socket. The cookies have to be copied from the Set-Cookie
        // headers by hand: each header is cut at its first ';' so only name=value goes into the
        // Cookie header.
        var login = await ship.Rest().PostAsJsonAsync("api/v1/Authentication/Login", new { Username = "admin@ship.example", Password = "Admin123!" });
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Cookie", string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0])));
        // The REST base URL becomes a WebSocket one by replacing http with ws, which also turns
        // https into wss; path is then resolved against it.
        await socket.ConnectAsync(new Uri(new Uri(ship.RestUrl.Replace("http", "ws")), path), CancellationToken.None);
        var messages = new List<JsonObject>();
        var buffer = new byte[4096];
        // One 30-second budget covers the whole exchange, so a route that never sends the wanted
        // message fails the test with a cancellation instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, timeout.Token);
            if (received.MessageType == WebSocketMessageType.Close) return messages;
            // Each receive is parsed as one complete JSON message, so every message has to arrive
            // in a single receive that fits the 4096-byte buffer.
            messages.Add(JsonNode.Parse(buffer.AsSpan(0, received.Count))!.AsObject());
            if (last(messages[^1]))
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
                return messages;
            }
        }
    }

    [Fact]
    public async Task TheStoreIsBackedUpAndRestored()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        // The store folder is taken from file storage host 1, so the message written below lies
        // inside what the backup covers.
        var store = await ShipApiFixture.Database(db => db.ExecuteScalarAsync<string>("SELECT FSH_HOSTPATH FROM DV_FILESTORAGEHOST WHERE FSH_FILESTORAGEHOSTID = 1"));
        var message = Path.Combine(store, "imap-test-" + Guid.NewGuid().ToString("N"), "1.eml");
        Directory.CreateDirectory(Path.GetDirectoryName(message));
        // A fixed header plus 5000 filler characters gives content of known value, compared
        // exactly after the restore.
        var content = "Subject: Backup me\r\n\r\n" + new string('x', 5000);
        await File.WriteAllTextAsync(message, content);

        // The id in the backup result identifies the archive later, whose file name ends in
        // -id.zip.
        var backup = await (await admin.PutAsync("api/v1/Imap/:Backup", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.True((bool)backup["success"], (string)backup["reason"]);
        // The state socket reports when the backup has ended.
        await Messages("ws/imapbackup/state", state => !(bool)state["backupOngoing"]);
        // Single throws unless exactly one listed archive ends with this backup's id.
        var archive = (await admin.GetFromJsonAsync<JsonArray>("api/v1/Imap/Backup/ListFiles")).Single(f => ((string)f["fileName"]).EndsWith($"-{(long)backup["id"]}.zip"));
        var archivePath = Path.Combine((string)archive["path"], (string)archive["fileName"]);
        var info = await admin.GetFromJsonAsync<JsonObject>("api/v1/Imap/BackupInfo");
        // The size reported by BackupInfo must equal the archive's length on disk.
        Assert.Equal(new FileInfo(archivePath).Length, (long)info["backupSize"]);
        Assert.Contains(await admin.GetFromJsonAsync<JsonArray>("api/v1/Imap/Backup/History"),
            day => day["backups"].AsArray().Any(b => (long)b["id"] == (long)backup["id"] && (int)b["status"] == 0));

        // Deleting the message before restoring means the final read can only succeed if the
        // restore wrote it back.
        File.Delete(message);
        var restore = await (await admin.PutAsync($"api/v1/Imap/:Restore?path={Uri.EscapeDataString(archivePath)}", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.True((bool)restore["success"], (string)restore["reason"]);
        // The progress socket closes after the restore has ended.
        var progress = await Messages($"ws/imapbackup/progress?id={(long)restore["id"]}", _ => false);
        Assert.Equal(100, (long)progress[^1]["progress"]);
        Assert.Equal("Done", (string)progress[^1]["message"]);
        Assert.Equal(content, await File.ReadAllTextAsync(message));
        Assert.Equal(100, await admin.GetFromJsonAsync<long>("api/v1/Imap/Restore/State"));

        // An archive that isn't there is refused with the service's reason.
        var missing = await (await admin.PutAsync("api/v1/Imap/:Restore?path=/nonexistent.zip", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.False((bool)missing["success"]);
        Assert.Contains("/nonexistent.zip", (string)missing["reason"]);
        // The folder made for the message is removed together with its contents.
        Directory.Delete(Path.GetDirectoryName(message), true);

        // With the service down the list is unavailable, as backup and restore are.
        _startPack.Kill();
        _startPack.WaitForExit();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await admin.GetAsync("api/v1/Imap/Backup/ListFiles")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await admin.PutAsync("api/v1/Imap/:Backup", null)).StatusCode);
    }
}
