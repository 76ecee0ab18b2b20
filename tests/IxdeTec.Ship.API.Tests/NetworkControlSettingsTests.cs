/*
 * Covers the Network Control settings routes under one shared prefix: a DHCP server with its
 * options and leases, firewall rules, internal and external routes, and the general setup. Each
 * test creates what it changes and removes or restores it in a finally block, so a failed
 * assertion still leaves the shared ship database as the other tests expect. Several tests then
 * query the database directly to confirm that child rows went too. DhcpServer builds the request
 * body for both creating and editing a DHCP server, with one option and one static lease.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;

namespace IxdeTec.Ship.API.Tests;

/// <summary>DHCP, firewall, router and setup: the Network Control settings kept in the ship database.</summary>
[Collection(nameof(ShipApiCollection))]
public class NetworkControlSettingsTests(ShipApiFixture fixture)
{
    private const string Api = "api/v1/NetworkControl/";

    /// <summary>
    /// Creating uses the default lease id 0. Edits pass the id read back, and the checks then
    /// expect that same lease id afterwards.
    /// </summary>
    private static object DhcpServer(string ip, long leaseTime, string leaseIp, long leaseId = 0) => new
    {
        ip, active = true, rangeStart = "10.0.1.100", rangeEnd = "10.0.1.200", netmask = "255.255.255.0", leaseTime,
        options = new[] { new { optionTypeId = 6, value = "10.0.1.1" } },
        leases = new[] { new { id = leaseId, hostname = "bridge-pc", isStatic = true, mac = "00:1A:2B:3C:4D:6F", ip = leaseIp, description = "Bridge" } }
    };

    [Fact]
    public async Task DhcpServerSettingIsMadeReadChangedAndDeletedAndATakenLeaseIpIsRefused()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        Assert.Contains((await admin.GetFromJsonAsync<JsonArray>(Api + "Dhcp/Options"))!, o => o!["description"]!.GetValue<string>() == "Domain Name Server");
        Assert.Contains((await admin.GetFromJsonAsync<JsonArray>(Api + "Dhcp/Lease"))!, l => l!["ip"]!.GetValue<string>() == "10.0.0.23");

        // The seeded lease holds 10.0.0.23.
        var taken = await admin.PostAsJsonAsync(Api + "Dhcp/Server/Setting", DhcpServer("10.0.1.1", 3600, "10.0.0.23"));
        // The refusal comes as 400 with a message naming the address.
        Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        Assert.Contains("'10.0.0.23' already has an existing DHCP lease", await taken.Content.ReadAsStringAsync());

        // A free address is accepted. The new server is then found by its ip in the list, since
        // the POST's response is not read for an id.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync(Api + "Dhcp/Server/Setting", DhcpServer("10.0.1.1", 3600, "10.0.1.50"))).StatusCode);
        var server = (await admin.GetFromJsonAsync<JsonArray>(Api + "Dhcp/Server"))!.Single(s => s!["ip"]!.GetValue<string>() == "10.0.1.1")!;
        // In the server list leases is a count, not the lease objects that the setting route
        // returns.
        Assert.Equal(1, server["leases"]!.GetValue<int>());
        var id = server["id"]!.GetValue<long>();
        // From here on the server exists, so the finally block deletes it whatever fails.
        try
        {
            var setting = (await admin.GetFromJsonAsync<JsonObject>(Api + $"Dhcp/Server/{id}/Setting"))!;
            Assert.Equal(3600, setting["leaseTime"]!.GetValue<long>());
            Assert.Equal("10.0.1.1", Assert.Single(setting["options"]!.AsArray())!["value"]!.GetValue<string>());
            var lease = Assert.Single(setting["leases"]!.AsArray())!;
            Assert.Equal("10.0.1.50", lease["ip"]!.GetValue<string>());

            // The lease keeps its own address through an edit, and may move to a free one.
            var leaseId = lease["id"]!.GetValue<long>();
            // The first edit keeps the lease on its own address, which must not be refused as
            // taken by that same lease. The second edit moves it to a free address.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + $"Dhcp/Server/{id}/Setting", DhcpServer("10.0.1.1", 7200, "10.0.1.50", leaseId))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + $"Dhcp/Server/{id}/Setting", DhcpServer("10.0.1.1", 7200, "10.0.1.51", leaseId))).StatusCode);
            setting = (await admin.GetFromJsonAsync<JsonObject>(Api + $"Dhcp/Server/{id}/Setting"))!;
            Assert.Equal(7200, setting["leaseTime"]!.GetValue<long>());
            // Still one lease with the same id, so the edit changed the lease in place.
            Assert.Equal(leaseId, Assert.Single(setting["leases"]!.AsArray())!["id"]!.GetValue<long>());
            Assert.Equal("10.0.1.51", setting["leases"]![0]!["ip"]!.GetValue<string>());
        }
        finally
        {
            // The delete route is called with a trailing slash.
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Api + $"Dhcp/Server/{id}/Setting/")).StatusCode);
        }
        // After the delete the setting route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(Api + $"Dhcp/Server/{id}/Setting")).StatusCode);
        // No lease row with the last address is left, so deleting the server removed its lease as
        // well.
        Assert.Equal(0, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM DV_DHCPLEASE WHERE DHL_IPADDRESS = '10.0.1.51'")));
    }

    [Fact]
    public async Task FirewallRuleIsCreatedListedInPriorityOrderEditedAndDeleted()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        Assert.Contains((await admin.GetFromJsonAsync<JsonArray>(Api + "Firewall/Service"))!, s => s!["name"]!.GetValue<string>() == "DNS");

        // Priority 2 puts the rule after the seeded rule of priority 1, and the listing reports
        // that as ruleOrder 2.
        var rule = new
        {
            priority = 2, description = "Crew DNS", sourceComputer = "", accountGroupId = 7000000003, serviceId = 2,
            carrierId = 1, carrierVesselId = 7000000001, requireLogin = true, addresses = new[] { new { destination = "8.8.8.8/32" } }
        };
        var created = await admin.PostAsJsonAsync(Api + "Firewall", rule);
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var id = await created.Content.ReadFromJsonAsync<long>();
        try
        {
            // Listed after the seeded rule of priority 1.
            var rules = (await admin.GetFromJsonAsync<JsonArray>(Api + "Firewall"))!;
            var listed = rules.Single(r => r!["id"]!.GetValue<long>() == id)!;
            Assert.Equal(2, listed["ruleOrder"]!.GetValue<int>());
            Assert.Equal("DNS", listed["serviceName"]!.GetValue<string>());
            // ruleType is accepted either as the text Ship or as the number 1.
            Assert.Contains(listed["ruleType"]!.ToString(), new[] { "Ship", "1" });
            Assert.Equal("8.8.8.8/32", Assert.Single(listed["addresses"]!.AsArray())!["destination"]!.GetValue<string>());

            // The edit moves the rule to priority 1, turns login off and replaces the single
            // address.
            var edited = new
            {
                priority = 1, description = "Crew DNS", sourceComputer = "", accountGroupId = 7000000003, serviceId = 2,
                carrierId = 1, carrierVesselId = 7000000001, requireLogin = false, addresses = new[] { new { destination = "1.1.1.1/32" } }
            };
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + $"Firewall/{id}", edited)).StatusCode);
            listed = (await admin.GetFromJsonAsync<JsonArray>(Api + "Firewall"))!.Single(r => r!["id"]!.GetValue<long>() == id)!;
            Assert.False(listed["requireLogin"]!.GetValue<bool>());
            Assert.Equal("1.1.1.1/32", Assert.Single(listed["addresses"]!.AsArray())!["destination"]!.GetValue<string>());

            // An unknown service is refused by the validator.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(Api + $"Firewall/{id}", new { priority = 1, serviceId = 99, addresses = Array.Empty<object>() })).StatusCode);
        }
        finally
        {
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Api + $"Firewall/{id}")).StatusCode);
        }
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonArray>(Api + "Firewall"))!, r => r!["id"]!.GetValue<long>() == id);
        // No destination rows are left for the deleted rule, so its addresses were removed with
        // it.
        Assert.Equal(0, await ShipApiFixture.Database(db => db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM DV_OLADESTINATION WHERE OLA_ONLINEACCESSRIGHTID = :id", new { id })));
    }

    [Fact]
    public async Task RoutesAreCreatedRankedEditedAndDeleted()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        // Only checks that the DNS filter list can be read.
        Assert.NotNull(await admin.GetFromJsonAsync<JsonArray>(Api + "Router/DnsFilter"));

        // Each POST answers with the new route's id, used to find, reorder, edit and delete the
        // route.
        var first = await (await admin.PostAsJsonAsync(Api + "Router/Internal",
            new { adapterIp = "10.0.0.1", source = "10.0.0.0/24", destination = "192.168.1.0/24", nat = false, block = false, description = "Office" }))
            .Content.ReadFromJsonAsync<long>();
        var second = await (await admin.PostAsJsonAsync(Api + "Router/Internal",
            new { adapterIp = "10.0.0.1", source = "10.0.0.0/24", destination = "192.168.2.0/24", nat = false, block = true, description = "Cameras" }))
            .Content.ReadFromJsonAsync<long>();
        var external = await (await admin.PostAsJsonAsync(Api + "Router/External",
            new { carrierVesselId = 7000000001, adapterIp = "127.0.0.1", source = "10.0.1.0/24", destination = "0.0.0.0/0", dnsServer = "127.0.0.1", nat = true, mtu = 1400, timeout = 30 }))
            .Content.ReadFromJsonAsync<long>();
        try
        {
            var router = (await admin.GetFromJsonAsync<JsonObject>(Api + "Router"))!;
            var internals = router["internalRoutes"]!.AsArray().Select(r => r!["id"]!.GetValue<long>()).ToList();
            // Internal routes are listed by rank, with the first route created ahead of the
            // second.
            Assert.True(internals.IndexOf(first) < internals.IndexOf(second));
            // The new external route goes after the seeded default route (1001).
            var externalRoute = router["externalRoutes"]!.AsArray().Single(r => r!["id"]!.GetValue<long>() == external)!;
            Assert.True(externalRoute["priority"]!.GetValue<int>() > 1001);
            Assert.Equal("VSAT", externalRoute["carrierName"]!.GetValue<string>());

            // Raising the second route's priority moves it ahead of the first.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync(Api + $"Router/Route/{second}/Priority/:Increase", null)).StatusCode);
            internals = (await admin.GetFromJsonAsync<JsonObject>(Api + "Router"))!["internalRoutes"]!.AsArray().Select(r => r!["id"]!.GetValue<long>()).ToList();
            Assert.True(internals.IndexOf(second) < internals.IndexOf(first));

            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + $"Router/Internal/{first}",
                new { adapterIp = "10.0.0.1", source = "10.0.0.0/24", destination = "192.168.3.0/24", nat = true, block = false, description = "Office" })).StatusCode);
            var edited = (await admin.GetFromJsonAsync<JsonObject>(Api + "Router"))!["internalRoutes"]!.AsArray().Single(r => r!["id"]!.GetValue<long>() == first)!;
            Assert.Equal("192.168.3.0/24", edited["destination"]!.GetValue<string>());
        }
        finally
        {
            // Internal and external routes alike are deleted through the same Route path.
            foreach (var id in new[] { first, second, external })
                Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Api + $"Router/Route/{id}")).StatusCode);
        }
        var left = (await admin.GetFromJsonAsync<JsonObject>(Api + "Router"))!;
        Assert.DoesNotContain(left["internalRoutes"]!.AsArray(), r => new[] { first, second }.Contains(r!["id"]!.GetValue<long>()));
        // Only the seeded external route of priority 1001 is left.
        Assert.Equal(1001, Assert.Single(left["externalRoutes"]!.AsArray())!["priority"]!.GetValue<int>());
    }

    [Fact]
    public async Task SetupIsReadAndWritten()
    {
        var admin = await fixture.SignedIn("admin@ship.example", "Admin123!");
        var setup = (await admin.GetFromJsonAsync<JsonObject>(Api + "Setup"))!;
        Assert.Equal("ship-pc", setup["garratoPcName"]!.GetValue<string>());
        // A deep copy of the setup as read, PUT back in the finally block to undo the changes
        // below.
        var original = setup.DeepClone();

        setup["garratoPcName"] = "bridge-pc";
        setup["dnsCachingEnabled"] = false;
        // Single throws unless exactly one bandwidth entry belongs to carrier 7000000001.
        var bandwidth = setup["bandwidthPriorities"]!.AsArray().Single(b => b!["carrierId"]!.GetValue<long>() == 7000000001)!;
        bandwidth["highPriorityKbps"] = 2048;
        try
        {
            // The whole modified object is sent, so the fields not changed here are written back
            // with the values just read.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + "Setup", setup)).StatusCode);
            var read = (await admin.GetFromJsonAsync<JsonObject>(Api + "Setup"))!;
            Assert.Equal("bridge-pc", read["garratoPcName"]!.GetValue<string>());
            Assert.False(read["dnsCachingEnabled"]!.GetValue<bool>());
            Assert.Equal(2048, read["bandwidthPriorities"]!.AsArray().Single(b => b!["carrierId"]!.GetValue<long>() == 7000000001)!["highPriorityKbps"]!.GetValue<long>());
        }
        finally
        {
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(Api + "Setup", original)).StatusCode);
        }
    }
}
