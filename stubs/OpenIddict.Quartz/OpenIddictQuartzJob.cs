// Stand-in for the OpenIddict.Quartz package (not served): the prune job that UseQuartz() schedules.
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Quartz;

namespace OpenIddict.Quartz;

[DisallowConcurrentExecution]
public sealed class OpenIddictQuartzJob(IServiceProvider provider) : IJob
{
    public const string Identity = "OpenIddict.Quartz.OpenIddictQuartzJob";

    /// <summary>Tokens and authorizations created before now minus this are pruned.</summary>
    public static TimeSpan MinimumLifespan { get; set; } = TimeSpan.FromDays(14);

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        await using var scope = provider.CreateAsyncScope();
        var threshold = DateTimeOffset.UtcNow - MinimumLifespan;
        await scope.ServiceProvider.GetRequiredService<IOpenIddictTokenManager>().PruneAsync(threshold, cancellationToken);
        await scope.ServiceProvider.GetRequiredService<IOpenIddictAuthorizationManager>().PruneAsync(threshold, cancellationToken);
    }
}
