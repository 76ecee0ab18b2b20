using Quartz;


namespace BranoLin.Client.Worker.Service.Jobs;


/// <summary>
/// Implements a <see cref="IJobListener"/> to handle job failures and retry up to 3 times with a wait that grows by 5 seconds per retry -
/// the first retry runs 5 seconds, the second 10 seconds and the third 15 seconds after the preceding failure.
/// </summary>
public class JobFailureHandler : IJobListener
{
    private readonly ILogger<JobFailureHandler> _logger;

    /// <inheritdoc/>
    public string Name => "FailJobListener";

    public JobFailureHandler(ILogger<JobFailureHandler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Increment NumTries for every job before execution.
    /// </summary>
    public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct)
    {
        JobDataMap map = context.JobDetail.JobDataMap;
        // Starts at 0 when missing, so the first run records 1.
        int tries = map.Contains(Constants.NumTriesKey) ? map.GetIntValue(Constants.NumTriesKey) : 0;
        map.Put(Constants.NumTriesKey, tries + 1);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task JobExecutionVetoed(
        IJobExecutionContext context,
        CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// When a job fails, retry it up to 3 times with an incremental wait of 5 seconds per retry using a new trigger.
    /// On success or after exhausting retries: reset the NumTries counter.
    /// </summary>
    public async Task JobWasExecuted(
        IJobExecutionContext context,
        JobExecutionException? jobException,
        CancellationToken ct)
    {
        // Reset the counter on success.
        if (jobException is null)
        {
            // Resetting on success keeps old failures from counting against later runs.
            context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
            return;
        }

        // Counts the failed run too: after the first failure this is 1, giving a 5 s wait.
        int numTries = context.JobDetail.JobDataMap.GetIntValue(Constants.NumTriesKey);

        // With MaxRetries 3, tries 1 to 3 get retries of 5, 10 and 15 s; the fourth failure stops.
        if (numTries > Constants.MaxRetries)
        {
            _logger.LogWarning(
                "Job {JobKey} ({JobType}) failed {Attempts} times. Giving up until the next scheduled run.",
                context.JobDetail.Key,
                context.JobDetail.JobType,
                numTries);
            // Reset the counter so the next scheduled run starts a fresh retry cycle.
            context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
            return;
        }

        // Create and schedule a one-shot retry trigger with incremental delay.
        var retryTrigger = TriggerBuilder.Create()
            .WithIdentity(Guid.NewGuid().ToString(), Constants.TriggerGroup)
            .ForJob(context.JobDetail.Key)
            .StartAt(DateTimeOffset.UtcNow.AddSeconds(Constants.WaitInterval * numTries))
            .Build();

        _logger.LogInformation(
            "Job {JobKey} ({JobType}) failed with: {Message}. Retrying in {Delay} seconds.",
            context.JobDetail.Key,
            context.JobDetail.JobType,
            jobException.Message,
            Constants.WaitInterval * numTries);

        // The retry runs the same job detail, so the counter in its data map carries across
        // attempts.
        await context.Scheduler.ScheduleJob(retryTrigger, ct);
    }
}

/// <summary>
/// Shared keys and limits for the retry listener.
/// </summary>
public class Constants
{
    /// <summary>
    /// Key name for a repeat-forever trigger job data map entry.
    /// Value is <c>RepeatForeverTrigger</c>
    /// </summary>
    public const string RepeatForeverTriggerKey = "RepeatForeverTrigger";

    /// <summary>
    /// Default key name for a job data map entry indicating the number of times a job has been tried.
    /// Value is <c>NumTries</c>
    /// </summary>
    public const string NumTriesKey = "NumTries";

    /// <summary>
    /// Default group name for trigger grouping.
    /// Value is <c>RetryTriggers</c>
    /// </summary>
    public const string TriggerGroup = "RetryTriggers";
    /// <summary>
    /// Retry cap for the job, sums up to a total wait of 30 seconds over 3 retries.
    /// Value is <c>3</c>
    /// </summary>
    public const int MaxRetries = 3;
    /// <summary>
    /// Number of seconds per attempt to wait before the job is retried.
    /// Value is <c>5</c>    
    /// </summary>
    public const int WaitInterval = 5;
}
