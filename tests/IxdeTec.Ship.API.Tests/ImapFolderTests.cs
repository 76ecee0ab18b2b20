/*
 * Checks sharing of an IMAP folder. A folder with USR_USERID 7000000001 is inserted straight into
 * the database. The administrator then grants, edits and removes access to it through the API,
 * while the local Folder lookup reads its sharedWith list after each step. A grant on folder 1
 * checks that another owner's folder is refused, and a repeated delete checks that a removed grant
 * cannot be deleted again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class ImapFolderTests(ShipApiFixture ship)
{
    [Fact]
    public async Task FolderAccessIsGrantedChangedAndRemovedByTheOwnerOnly()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");
        var folderId = await ShipApiFixture.Database(async db =>
        {
            // The id comes from the folder sequence, so every run inserts a new folder.
            var folderId = await db.ExecuteScalarAsync<long>("SELECT DV_IMAPFOLDER_SEQ.NEXTVAL FROM DUAL");
            await db.ExecuteAsync("INSERT INTO DV_IMAPFOLDER (IMF_IMAPFOLDERID, IMF_UID, USR_USERID, IMF_FOLDERNAME, IMF_INBOX) VALUES (:folderId, 1, 7000000001, 'Reports', 0)", new { folderId });
            return folderId;
        });
        async Task<JsonObject> Folder() => (await admin.GetFromJsonAsync<JsonArray>("api/v1/Imap/Folder")).Single(f => (long)f["id"] == folderId).AsObject();
        // Before any grant the new folder is shared with nobody.
        Assert.Empty(Folder().Result["sharedWith"].AsArray());

        // Only lookup and read are granted; write is left out, so the listing must report it
        // false.
        var grant = new { folderId, userId = 7000000002, userGroupId = 7000000002, lookup = true, read = true };
        var created = await admin.PostAsJsonAsync("api/v1/Imap/Folder/Access", grant);
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // The POST answers with the new access id, which the listing check, the edit and the
        // deletes use.
        var accessId = await created.Content.ReadFromJsonAsync<long>();
        var shared = (await Folder())["sharedWith"].AsArray().Single();
        Assert.Equal(accessId, (long)shared["id"]);
        Assert.Equal("Anna Captain", (string)shared["username"]);
        Assert.Equal("Officers", (string)shared["userGroupName"]);
        Assert.True((bool)shared["read"]);
        Assert.False((bool)shared["write"]);

        var edited = await admin.PutAsJsonAsync($"api/v1/Imap/Folder/Access/{accessId}", new { folderId, userId = 7000000002, userGroupId = 7000000002, lookup = true, read = true, write = true });
        Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
        Assert.True((bool)(await Folder())["sharedWith"][0]["write"]);

        // Another user's folder (the crew member's inbox) can't be shared by the administrator.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("api/v1/Imap/Folder/Access", new { folderId = 1, userId = 7000000002, userGroupId = 7000000002, read = true })).StatusCode);

        Assert.True((await admin.DeleteAsync($"api/v1/Imap/Folder/Access/{accessId}")).IsSuccessStatusCode);
        Assert.Empty((await Folder())["sharedWith"].AsArray());
        // A second delete of the same id no longer succeeds.
        Assert.False((await admin.DeleteAsync($"api/v1/Imap/Folder/Access/{accessId}")).IsSuccessStatusCode);
    }
}
