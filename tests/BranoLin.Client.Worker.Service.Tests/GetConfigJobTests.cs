/*
 * The fixture puts two AD configurations and one application-only entry into the cloud before the
 * worker starts. The test then reads the worker's SQLite store to check that only the two AD
 * configurations were stored, with their settings. It pushes a changed cloud configuration and a
 * ConfigChanged notification, then checks that the store holds only the changed configuration.
 */
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace BranoLin.Client.Worker.Service.Tests;

public class GetConfigJobFixture : WorkerFixture
{
    /// <summary>
    /// Static Guid.NewGuid values give one pair of ids per test run, shared by the initial
    /// configuration and the test's assertions.
    /// </summary>
    public static readonly Guid First = Guid.NewGuid();
    public static readonly Guid Second = Guid.NewGuid();

    protected override object InitialConfig => new Dictionary<Guid, object>
    {
        [First] = Configs.Ad(First, "Deck crew", disableDeprovisionedUsers: false, mappings: [("Captain", "Officers")]),
        [Second] = Configs.Ad(Second, "Engine crew"),
        // an application-only entry (022's part of the same configuration) is no AD configuration
        [Guid.NewGuid()] = new { Id = Guid.NewGuid(), ApplicationConfiguration = new { ClientSecret = "s" } },
    };
}

public class GetConfigJobTests(GetConfigJobFixture fx) : IClassFixture<GetConfigJobFixture>
{
    /// <summary>
    /// Ordered by name, so index 0 is "Deck crew" and index 1 is "Engine crew".
    /// </summary>
    private Task<List<AdProvisioningConfigurationEntity>> Stored() =>
        fx.Db(db => db.AdProvisioningConfigurations.OrderBy(c => c.Name).ToListAsync());

    [Fact]
    public async Task Configurations_reach_SQLite_at_start_and_follow_the_ConfigChanged_notification()
    {
        // the first scheduled run, one second after the start
        await LanvoTec.Client.API.Tests.ClientApiFixture.WaitFor(async () => (await Stored()).Count == 2);
        var stored = await Stored();
        Assert.Equal(["Deck crew", "Engine crew"], stored.Select(c => c.Name));
        var deck = stored[0];
        Assert.Equal(GetConfigJobFixture.First, deck.Id);
        Assert.Equal([1L, 2L], deck.AccountGroupIds);
        Assert.Equal("dc.ship.local", deck.ConnectionSettings.Host);
        Assert.Equal("OU=Crew", deck.OuSettings.OuPath);
        Assert.Equal("OU=Inactive", deck.OuSettings.InactiveOuPath);
        // an explicit false is kept, not replaced by the column's default
        Assert.False(deck.OuSettings.DisableDeprovisionedUsers);
        // The second configuration was built with the default, true.
        Assert.True(stored[1].OuSettings.DisableDeprovisionedUsers);
        Assert.Equal("Officers", Assert.Single(deck.RankSecurityGroupMappings).SecurityGroupCn);

        // the cloud changes one configuration and drops the other; 027 relays ConfigChanged and 012 fetches at once
        await fx.WaitForNotifications();
        // Only First is put, so Second is gone from the cloud and the store must drop it, which
        // leaves a count of 1.
        await fx.PutConfig(new Dictionary<Guid, object>
        {
            [GetConfigJobFixture.First] = Configs.Ad(GetConfigJobFixture.First, "Deck and galley crew", mappings: [("Captain", "Officers"), ("Cook", "Galley")]),
        });
        await fx.PushLiveLink("GarratoDorranoOnPrem.ConfigChanged", "changed");
        await LanvoTec.Client.API.Tests.ClientApiFixture.WaitFor(async () => (await Stored()).Count == 1);
        deck = Assert.Single(await Stored());
        Assert.Equal("Deck and galley crew", deck.Name);
        // This Ad call leaves out disableDeprovisionedUsers, so the stored value flips from false
        // to true.
        Assert.True(deck.OuSettings.DisableDeprovisionedUsers);
        Assert.Equal(["Officers", "Galley"], deck.RankSecurityGroupMappings.Select(m => m.SecurityGroupCn));
        // The update must move LastUpdatedAt past CreatedAt; on failure the message prints both in
        // round-trip format.
        Assert.True(deck.LastUpdatedAt > deck.CreatedAt, $"{deck.CreatedAt:O} {deck.LastUpdatedAt:O}");
    }
}
