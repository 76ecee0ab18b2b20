using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Triggers;

namespace IxdeTec.Ship.Worker.Service.Jobs;

public class JobFailureHandler:IJobListener
{
   private readonly ILogger<JobFailureHandler> _logger;
   /// <summary>
   /// Static, so the first trigger seen for each job name is shared by every instance of the
   /// listener and lasts for the life of the process. The key is the job name only, not its group.
   /// </summary>
   private static ConcurrentDictionary<string, ITrigger> _originalTriggers = new ConcurrentDictionary<string, ITrigger>();

   public string Name => "FailJobListener";

   public JobFailureHandler(ILogger<JobFailureHandler> logger)
   {
      _logger = logger;
   }

   public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct)
   {
      // Only the first run of a job records the original trigger. TryAdd keeps the first value if
      // the key is already there.
      if (!context.JobDetail.JobDataMap.Contains(Constants.NumTriesKey))
      {
         // this is the first time, it has run. So need to add the tries logic on to the datamap
         context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);

         // then the original trigger
         _originalTriggers.TryAdd(context.JobDetail.Key.Name, context.Trigger);
      }

      // increment numTries
      var numTries = context.JobDetail.JobDataMap.GetIntValue(Constants.NumTriesKey);
      // The counter counts this run as well, so the first attempt reads 1 when the job finishes.
      context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, ++numTries);

      return Task.CompletedTask;
   }


   // Job WAS executed.
   public async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken ct)
   {
      if (jobException == null)
      {
         // Means Job has completed successfully. Reset the Jobdatamap for the next time the job runs
         context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
         // A retry trigger fired, so put the original trigger back.
         if (_originalTriggers.TryGetValue(context.JobDetail.Key.Name, out var firstTrigger) && !firstTrigger.Key.Equals(context.Trigger.Key))
            await context.Scheduler.RescheduleJob(context.Trigger.Key, firstTrigger, default);
         return;
      }

      var numTries = context.JobDetail.JobDataMap.GetIntValue(Constants.NumTriesKey);

      // The trigger recorded on the job's first run, of whatever kind it is.
      var originalTrigger = _originalTriggers[context.JobDetail.Key.Name];

      // With MaxRetries 3, a job gives up on the fourth failed attempt and goes back to its
      // original trigger.
      if (numTries > Constants.MaxRetries)
      {
         _logger.LogInformation("Job with ID and type: {0}, {1} has run {2} times and has failed each time.", context.JobDetail.Key, context.JobDetail.JobType, Constants.MaxRetries);

         // discard the job and revert to the orginal time
         // Reset the jobdata map again
         context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
         // revert the job
         await context.Scheduler.RescheduleJob(context.Trigger.Key, originalTrigger, default);
         return;
      }

      // The delay grows linearly. With WaitInterval 5 it is 5, 10 and then 15 seconds. A simple
      // trigger keeps its repeat interval after the retry, and any other trigger becomes a
      // one-shot.
      var trigger = context.Trigger is SimpleTriggerImpl a
         ? TriggerBuilder.Create()
            .WithIdentity(Guid.NewGuid().ToString(), Constants.TriggerGroup)
            .StartAt(SystemTime.UtcNow().AddSeconds(Constants.WaitInterval * numTries))
            .WithSimpleSchedule(x => { x.WithInterval(a.RepeatInterval)
               .RepeatForever();
            }).Build()
         : TriggerBuilder.Create()
            .WithIdentity(Guid.NewGuid().ToString(), Constants.TriggerGroup)
            .StartAt(SystemTime.UtcNow().AddSeconds(Constants.WaitInterval * numTries))
            .Build();

      _logger.LogInformation("Job with ID and type: {0}, {1} has thrown the exception with message: {2}. Running again in {3} seconds.", context.JobDetail.Key, context.JobDetail.JobType, jobException.Message, Constants.WaitInterval * numTries);

      // Replaces the trigger that just fired, so the normal schedule is suspended until a success
      // or giving up restores it.
      await context.Scheduler.RescheduleJob(context.Trigger.Key, trigger, default);
   }

   public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct)
   {
      return Task.CompletedTask;
   }
}

public class Constants
{
   public const string RepeatForeverTriggerKey = "RepeatForeverTrigger";
   public const string NumTriesKey = "NumTries";
   public const string TriggerGroup = "RetryTriggers";
   public const int MaxRetries = 3;
   public const int WaitInterval = 5;
}
