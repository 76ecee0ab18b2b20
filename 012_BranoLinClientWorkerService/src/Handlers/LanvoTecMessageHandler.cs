/*
 * Reacts to MediatR notifications by topic. A configuration-changed message asks Quartz to run the
 * registered GetConfigJob at once rather than waiting for its schedule. Any other topic is ignored
 * without logging.
 */
using LanvoTec.Messages;
using MediatR;
using Quartz;

namespace BranoLin.Client.Worker.Service.Handlers;

public class LanvoTecMessageHandler : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<LanvoTecMessageHandler> _logger;
    private readonly ISchedulerFactory _factory;

    public LanvoTecMessageHandler(ILogger<LanvoTecMessageHandler> logger, ISchedulerFactory factory)
    {
        _logger = logger;
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        switch (notification.Topic)
        {
            case "GarratoDorranoOnPrem.ConfigChanged":
                await TriggerJobManually(cancellationToken);
                return;
        }
    }

    #region Private methods
    
    
    /// <summary>
    /// Trigger job manually
    /// </summary>
    /// <param name="cancellationToken"></param>
    private async Task TriggerJobManually(CancellationToken cancellationToken)
    {
        var scheduler = await _factory.GetScheduler(cancellationToken);
        // With no group given, the key falls in Quartz's default group, so it matches only a job
        // registered under this name in that group.
        var jobKey = new JobKey("GetConfigJob");

        // Existence is checked first, so a job that is not registered leads to a warning instead
        // of a trigger call.
        var exists = await scheduler.CheckExists(jobKey, cancellationToken);

        if (exists)
        {
            // Fires the job once, right away; its regular schedule is left as it is.
            await scheduler.TriggerJob(jobKey, cancellationToken);
            _logger.LogInformation("Job {JobKey} triggered manually.", jobKey);
        }
        else
        {

            _logger.LogWarning("Job {JobKey} does not exist.", jobKey);
        }
    }

    #endregion
}
