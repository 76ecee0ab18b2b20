/*
 * Seeds the Configs table with one sample entry when the table is empty, running the check and the
 * insert inside a Polly retry policy. With the default of two retries and a fixed three-second
 * wait, a failing seed is tried at most three times before the last exception reaches the caller.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace LanvoTec.Client.API.Infrastructure;

public class ConfigContextSeed
{
    public async Task SeedAsync(ConfigContext context, ILogger<ConfigContextSeed> logger)
    {
        var policy = CreatePolicy(logger, "ConfigContext");
        await policy.ExecuteAsync(async () =>
        {
            // The insert runs only when the table has no rows at all, so running the seed again on
            // a populated store adds nothing.
            if (!context.Configs.Any())
            {
                await context.Configs.AddRangeAsync(ConfigFactory);
                await context.SaveChangesAsync();
            }
        });
    }

    private AsyncRetryPolicy CreatePolicy(ILogger<ConfigContextSeed> logger, string prefix, int retries = 2)
    {
        var policy = Policy.Handle<Exception>()
            .WaitAndRetryAsync(
                retries,
                retry => TimeSpan.FromSeconds(3),
                (exception, timeSpan, retry, _) =>
                {
                    logger.LogTrace(
                        $"[{prefix}] Exception {exception.GetType().Name} " +
                        $"with message ${exception.Message} detected on attempt {retry} of {retries}");
                }
            );

        return policy;
    }

    /// <summary>
    /// Each enumeration yields a new instance. Created is therefore computed at that moment, minus
    /// one day, and Data holds the UTF-8 bytes of a JSON literal.
    /// </summary>
    private IEnumerable<Config> ConfigFactory
    {
        get
        {
            yield return new Config() { ServiceName = "ServiceName", Created = DateTime.UtcNow.AddDays(-1), Data = "{ \"id\" : \"1234456\"}"u8.ToArray() };
        }
    }
}
