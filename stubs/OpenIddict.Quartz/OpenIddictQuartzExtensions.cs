// Stand-in for the OpenIddict.Quartz package (not served): UseQuartz() on the OpenIddict core
// builder schedules OpenIddictQuartzJob, which prunes tokens and authorizations that are no longer
// valid and older than a threshold, through IOpenIddictTokenManager/IOpenIddictAuthorizationManager.
using OpenIddict.Quartz;
using Quartz;

namespace Microsoft.Extensions.DependencyInjection;

public static class OpenIddictQuartzExtensions
{
    public static OpenIddictCoreBuilder UseQuartz(this OpenIddictCoreBuilder builder)
    {
        builder.Services.AddQuartz(options =>
        {
            options.AddJob<OpenIddictQuartzJob>(job => job.WithIdentity(OpenIddictQuartzJob.Identity).StoreDurably());
            options.AddTrigger(trigger => trigger
                .ForJob(OpenIddictQuartzJob.Identity)
                .WithIdentity(OpenIddictQuartzJob.Identity + "-trigger")
                .WithSimpleSchedule(schedule => schedule.WithInterval(TimeSpan.FromHours(1)).RepeatForever())
                .StartAt(DateTimeOffset.UtcNow.AddMinutes(2)));
        });
        return builder;
    }
}
