/*
 * Quartz job that refreshes the Crew.Auth keys held by CrewAuthKeys.
 */
using BranoLin.Client.CrewAuth;
using Quartz;

namespace BranoLin.Client.ScheduledJobs;

public class RefreshCrewAuthKeysJob : IJob
{
    private readonly CrewAuthKeys crewAuthKeys;
    private readonly ILogger<RefreshCrewAuthKeysJob> logger;

    public RefreshCrewAuthKeysJob(
        CrewAuthKeys _crewAuthKeys,
        ILogger<RefreshCrewAuthKeysJob> _logger)
    {
        crewAuthKeys = _crewAuthKeys;
        logger = _logger;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            // A failed refresh is only logged as a warning. When cancellation has been requested,
            // the exception filter lets the exception propagate instead.
            await crewAuthKeys.RefreshAsync(cancellationToken);
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(e, "Could not fetch Crew.Auth keys");
        }
    }
}
