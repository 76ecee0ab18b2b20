#if DIRECTORY_STANDIN
using Microsoft.EntityFrameworkCore;
using static BranoLin.Client.Worker.Service.Tests.AdJobsFixture;

namespace BranoLin.Client.Worker.Service.Tests;

public class AdJobsTests(AdJobsFixture fx) : IClassFixture<AdJobsFixture>
{
    private Task<Db.Entities.AccountToBeProvisionedEntity> Tracked(long csId) =>
        fx.Db(db => db.AccountToBeProvisionedEntities.SingleOrDefaultAsync(a => a.CsId == csId));

    [Fact]
    public async Task AdProvisionJob_creates_hired_crew_of_the_configured_groups_with_their_rank_group()
    {
        Assert.Null((await fx.RunJob("AdProvisionJob")).Error);

        var anna = fx.User("anna@ship.example");
        Assert.Equal("CN=anna@ship.example,OU=Crew,DC=ship,DC=local", anna["dn"]!.GetValue<string>());
        Assert.Equal("anna", anna["samaccountname"]![0]!.GetValue<string>());
        Assert.Equal("anna@ship.example", anna["userPrincipalName"]![0]!.GetValue<string>());
        Assert.Equal("Anna Lee", anna["displayName"]![0]!.GetValue<string>());
        Assert.Equal("Anna", anna["givenName"]![0]!.GetValue<string>());
        Assert.Equal("Lee", anna["sn"]![0]!.GetValue<string>());
        Assert.Equal(0x200, anna["userAccountControl"]![0]!.GetValue<int>());
        // the provisioning password, decrypted through 027's Cryptography route, is the AD password
        Assert.Equal(Hash(Password), anna["unicodePwd"]![0]!.GetValue<string>());
        Assert.Contains("CN=anna@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Officers"));
        Assert.Contains("CN=bert@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Ratings"));
        Assert.Equal(["Officers"], (await Tracked(Anna)).AssignedSecurityGroups);

        // stationary, without hire, outside the configured groups: not provisioned
        Assert.Null(fx.User("carl@ship.example"));
        Assert.Null(fx.User("dora@ship.example"));
        Assert.Null(fx.User("fred@ship.example"));
        Assert.Null(await Tracked(Carl));
        // a password the domain's policy refuses: skipped, the others go on
        Assert.Null(fx.User("jana@ship.example"));
        Assert.Null(await Tracked(Jana));

        // a new rank moves the membership
        await fx.Ship.SetRank(Bert, ShipData.Captain);
        Assert.Null((await fx.RunJob("AdProvisionJob")).Error);
        Assert.DoesNotContain("CN=bert@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Ratings"));
        Assert.Contains("CN=bert@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Officers"));
        Assert.Equal(["Officers"], (await Tracked(Bert)).AssignedSecurityGroups);
    }

    [Fact]
    public async Task AdDeprovisionJob_disables_moves_and_later_deletes_signed_off_crew_and_disables_accounts_removed_on_the_ship()
    {
        Assert.Null((await fx.RunJob("AdProvisionJob")).Error);
        Assert.Contains("CN=emil@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Ratings"));

        await fx.Ship.EndHire(Gina);
        await fx.Ship.EndHire(Ivan);
        await fx.Ship.Disable(Emil);
        Assert.Null((await fx.RunJob("AdDeprovisionJob")).Error);

        // "Deck and engine": Gina signed off, so she is disabled, leaves her rank group and moves to the inactive OU
        var gina = fx.User("gina@ship.example");
        Assert.Equal("CN=gina@ship.example,OU=Inactive,DC=ship,DC=local", gina["dn"]!.GetValue<string>());
        Assert.Equal(0x202, gina["userAccountControl"]![0]!.GetValue<int>());
        Assert.DoesNotContain(fx.Members("Officers"), m => m.StartsWith("CN=gina@"));
        var tracked = await Tracked(Gina);
        Assert.NotNull(tracked.DeprovisionedAt);
        Assert.NotNull(tracked.MovedToInactiveDirectoryEntryAt);
        Assert.Empty(tracked.AssignedSecurityGroups);
        // Hans is still hired
        Assert.Equal(0x200, fx.User("hans@ship.example")["userAccountControl"]![0]!.GetValue<int>());
        Assert.Contains("CN=hans@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Ratings"));

        // "Galley" does not disable signed-off crew (Ivan), but Emil's account was disabled on the ship
        Assert.Equal(0x202, fx.User("emil@ship.example")["userAccountControl"]![0]!.GetValue<int>());
        Assert.DoesNotContain("CN=emil@ship.example,OU=Crew,DC=ship,DC=local", fx.Members("Ratings"));
        Assert.NotNull((await Tracked(Emil)).DeprovisionedAt);
        var ivan = fx.User("ivan@ship.example");
        Assert.Equal(0x200, ivan["userAccountControl"]![0]!.GetValue<int>());
        Assert.Equal("CN=ivan@ship.example,OU=Crew,DC=ship,DC=local", ivan["dn"]!.GetValue<string>());

        // in the inactive OU for less than the 30 retention days: kept; past them: deleted, with its tracking row
        Assert.Null((await fx.RunJob("AdDeprovisionJob")).Error);
        Assert.NotNull(fx.User("gina@ship.example"));
        await fx.Db(db => db.AccountToBeProvisionedEntities.Where(a => a.CsId == Gina).ExecuteUpdateAsync(s =>
            s.SetProperty(a => a.MovedToInactiveDirectoryEntryAt, DateTimeOffset.UtcNow.AddDays(-31))));
        Assert.Null((await fx.RunJob("AdDeprovisionJob")).Error);
        Assert.Null(fx.User("gina@ship.example"));
        Assert.Null(await Tracked(Gina));
    }
}
#endif
