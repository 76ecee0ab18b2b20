/*
 * Quartz job that asks the user activity service to purge activity records older than the
 * retention window. It logs any exception instead of rethrowing it, so a failed purge does not
 * fail the run.
 */
using BranoLin.Client.Services;
using Quartz;

namespace BranoLin.Client.ScheduledJobs;

public class DeleteHistoricalUserActivityJob : IJob
{
    private readonly ILogger<DeleteHistoricalUserActivityJob> logger;
    private readonly IUserActivityService userActivityService;

    public DeleteHistoricalUserActivityJob(ILogger<DeleteHistoricalUserActivityJob> _logger, IUserActivityService _userActivityService)
    {
        logger = _logger;
        userActivityService = _userActivityService;
    }
    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        try {
            // The bool result is ignored; the service logs its own database failures and returns
            // false instead of throwing.
            await userActivityService.DeleteHistoricalUserActivity(cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogError(e, "An exception occured when processing activity events");
        }
    }
}
