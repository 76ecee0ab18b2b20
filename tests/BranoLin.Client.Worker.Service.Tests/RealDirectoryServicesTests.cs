#if !DIRECTORY_STANDIN
using Microsoft.EntityFrameworkCore;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>Built with the real System.DirectoryServices package, which works only on Windows.</summary>
public class RealDirectoryServicesTests(AdJobsFixture fx) : IClassFixture<AdJobsFixture>
{
    [Fact]
    public async Task On_Linux_each_AD_job_logs_the_failure_per_configuration_and_goes_on()
    {
        Assert.Null((await fx.RunJob("AdProvisionJob")).Error);
        Assert.Null((await fx.RunJob("AdDeprovisionJob")).Error);

        var log = string.Join("\n", Directory.GetFiles("logs", "Access-Client-Worker-*.log").Select(file =>
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }));
        foreach (var id in new[] { AdJobsFixture.DeckConfig, AdJobsFixture.GalleyConfig })
        {
            Assert.Contains($"AD provisioning failed for ConfigId: \"{id}\". Continuing with remaining configurations.", log);
            Assert.Contains($"AD deprovisioning failed for ConfigId: \"{id}\". Continuing with remaining configurations.", log);
        }
        Assert.Contains("System.DirectoryServices is not supported on this platform.", log);
        Assert.Empty(await fx.Db(db => db.AccountToBeProvisionedEntities.ToListAsync()));
    }
}
#endif
