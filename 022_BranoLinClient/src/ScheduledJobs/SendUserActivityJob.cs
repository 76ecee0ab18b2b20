/*
 * Quartz job that asks the user activity gRPC service whether auditing is enabled and, only if it
 * is, has the user activity service forward the stored activity events. Any exception, including a
 * failed configuration call, is logged and swallowed.
 */
using IxdeTec.Client.UserActivity;
using BranoLin.Client.Services;
using Google.Protobuf.WellKnownTypes;
using Quartz;
using static IxdeTec.Client.UserActivity.UserActivity;

namespace BranoLin.Client.ScheduledJobs;

public class SendUserActivityJob : IJob
{
    private readonly ILogger<SendUserActivityJob> logger;
    private readonly UserActivityClient userActivityClient;
    private readonly IUserActivityService userActivityService;

    public SendUserActivityJob(ILogger<SendUserActivityJob> _logger, UserActivityClient _userActivityClient, IUserActivityService _userActivityService)
    {
        logger = _logger;
        userActivityClient = _userActivityClient;
        userActivityService = _userActivityService;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            var userActivityConfigurationResponse = await userActivityClient.GetUserActivityConfigurationAsync(new Empty(), cancellationToken: cancellationToken);
            // While auditing is off nothing is sent, and stored rows stay until the retention
            // delete removes them.
            if (!userActivityConfigurationResponse.UserActivityAuditEnabled)
            {
                logger.LogDebug("User activity audit is disabled for current ship. Activity event sending has been skipped");
                return;
            }
            await userActivityService.SendUserActivity(cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogError(e, "An exception occured when processing activity events");
        }
    }
}
