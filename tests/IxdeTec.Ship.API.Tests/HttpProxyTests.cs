/*
 * Exercises the HTTP proxy endpoints as the administrator. It changes the proxy settings and reads
 * them back, then creates two rules, edits one, moves it in rank and deletes both. Each rule
 * description carries a random eight-character tag, so the local Rule lookup finds only the rules
 * made by this run even when older rules remain in the shared database. The rank checks depend on
 * the order of steps: video is created right after news, so it starts one rank below. Every later
 * move or delete is checked against the rank of news as it was read before them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace IxdeTec.Ship.API.Tests;

[Collection(nameof(ShipApiCollection))]
public class HttpProxyTests(ShipApiFixture ship)
{
    [Fact]
    public async Task ProxySettingsAndRulesAreKept()
    {
        var admin = await ship.SignedIn("admin@ship.example", "Admin123!");

        var proxy = await admin.GetFromJsonAsync<JsonObject>("api/v1/HttpProxy");
        // Adding one to the stored cache size makes the PUT really change a value, so the
        // read-back can only pass if the write was kept.
        var cacheSize = (int)proxy["cacheSizeMb"] + 1;
        proxy["cacheSizeMb"] = cacheSize;
        // Both ids are set to 1, and the lists read below are each expected to hold exactly one
        // entry, as Single requires.
        proxy["cloudProxyServerId"] = 1;
        proxy["contentFilterId"] = 1;
        var put = await admin.PutAsJsonAsync("api/v1/HttpProxy", proxy);
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        proxy = await admin.GetFromJsonAsync<JsonObject>("api/v1/HttpProxy");
        Assert.Equal(cacheSize, (int)proxy["cacheSizeMb"]);
        Assert.Equal(1, (int)proxy["contentFilterId"]);
        Assert.Equal("Cloud proxy Europe", (string)(await admin.GetFromJsonAsync<JsonArray>("api/v1/HttpProxy/CloudProxyServer")).Single()["name"]);
        Assert.Equal(1, (int)(await admin.GetFromJsonAsync<JsonArray>("api/v1/HttpProxy/ContentFilter")).Single()["blocked"]);

        // The first eight characters of a new GUID in the "N" format, which has no dashes; a GUID
        // starting 3f2a9c01-... gives 3f2a9c01.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Returns null rather than throwing once the tagged rule is gone, which the checks after
        // each delete rely on; it throws if two rules share a description.
        async Task<JsonObject> Rule(string name) => (await admin.GetFromJsonAsync<JsonArray>("api/v1/HttpProxy/Rule"))
            .Select(r => r.AsObject()).SingleOrDefault(r => (string)r["description"] == name + tag);
        foreach (var name in new[] { "news", "video" })
        {
            var created = await admin.PostAsJsonAsync("api/v1/HttpProxy/Rule", new
            {
                carrierId = 7000000001, accountGroupId = 7000000003, httpProxyId = 1, cloudProxyServerId = 1, description = name + tag, priority = 1,
                destinations = new[] { new { destination = name + ".example" } }
            });
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        }
        var news = await Rule("news");
        var video = await Rule("video");
        Assert.Equal("VSAT", (string)news["carrierName"]);
        Assert.Equal("Crew", (string)news["accountGroupName"]);
        Assert.Equal("Cloud proxy Europe", (string)news["cloudProxyServerName"]);
        Assert.Equal("news.example", (string)news["destinations"][0]["destination"]);
        // Created one after the other, video is ranked directly below news.
        Assert.Equal((int)news["rank"] + 1, (int)video["rank"]);

        var edited = await admin.PutAsJsonAsync($"api/v1/HttpProxy/Rule/{(long)video["id"]}", new
        {
            carrierId = 7000000001, accountGroupId = 7000000002, httpProxyId = 1, cloudProxyServerId = 1, description = "video" + tag, mimeType = "video/*", priority = 3,
            destinations = new[] { new { destination = "videos.example" }, new { destination = "clips.example" } }
        });
        Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
        // Read again because the earlier snapshot still holds the values from before the edit.
        video = await Rule("video");
        Assert.Equal("Officers", (string)video["accountGroupName"]);
        Assert.Equal("video/*", (string)video["mimeType"]);
        // The destinations are sorted and then reversed, so the check does not depend on the order
        // the server returns them: sorting gives clips, videos, and reversing gives videos, clips.
        Assert.Equal(["videos.example", "clips.example"], video["destinations"].AsArray().Select(d => (string)d["destination"]).Order().Reverse());

        // The last rule can't go lower; raised, it changes places with the one above.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync($"api/v1/HttpProxy/Rule/{(long)video["id"]}/Rank/:Decrease", null)).StatusCode);
        Assert.True((await admin.PutAsync($"api/v1/HttpProxy/Rule/{(long)video["id"]}/Rank/:Increase", null)).IsSuccessStatusCode);
        // news still holds its rank from before the swap, so this checks that video took exactly
        // that rank and news moved one below.
        Assert.Equal((int)news["rank"], (int)(await Rule("video"))["rank"]);
        Assert.Equal((int)news["rank"] + 1, (int)(await Rule("news"))["rank"]);

        // Deleted, the rules below move up.
        Assert.True((await admin.DeleteAsync($"api/v1/HttpProxy/Rule/{(long)video["id"]}")).IsSuccessStatusCode);
        Assert.Null(await Rule("video"));
        Assert.Equal((int)news["rank"], (int)(await Rule("news"))["rank"]);
        Assert.True((await admin.DeleteAsync($"api/v1/HttpProxy/Rule/{(long)news["id"]}")).IsSuccessStatusCode);
        Assert.Null(await Rule("news"));
    }
}
