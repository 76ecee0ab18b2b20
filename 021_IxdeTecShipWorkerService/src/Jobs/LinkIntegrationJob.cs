using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;
using Microsoft.Extensions.Logging;
using Quartz;

namespace IxdeTec.Ship.Worker.Service.Jobs;

/// <summary>
/// This job handles the communication for link integration. It should be started as soon as possible after receiving a task
/// asking for link integration for a specific vessel, and will report the first huge reports, until the receiving side gives the ok to start sending generic reports.
/// <remarks>If an error occurs, this job will just reset and try again later, indefinitely until no longer needed</remarks>
/// </summary>
[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public class LinkIntegrationJob : IJob
{
   /// <summary>
   /// Normal repeat interval once reporting succeeds.
   /// </summary>
   public static readonly TimeSpan ReportInterval = TimeSpan.FromHours(24);
   /// <summary>
   /// Delay before the next attempt after a failed or unready run.
   /// </summary>
   public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

   private readonly IDispatcher _dispatcher;

   private readonly ILogger<LinkIntegrationJob> _logger;

   public LinkIntegrationJob(IDispatcher dispatcher, ILogger<LinkIntegrationJob> logger)
   {
      _dispatcher = dispatcher;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {

      _logger.LogDebug("Starting link integration job");

      // Returns false on any failure other than cancellation, so a failed run is rescheduled here
      // and never reaches the listener as an exception.
      var success = await SetUpAndReport(context.CancellationToken);

      if (success)
      {
         _logger.LogInformation("Link integration job finished, running again in {ReportInterval}", ReportInterval);
         return;
      }

      // At this point we haven't gotten clearance to start reporting integration. Instead we retry soon, unless the parenttask gets updated
      await ScheduleRetry(context);
      _logger.LogInformation("Link integration job did not finish, trying again in {RetryInterval}", RetryInterval);
   }

   private async Task<bool> SetUpAndReport(CancellationToken cancellationToken)
   {
      try
      {
         var parentTaskId = await _dispatcher.Send(new SetUpLinkCommand(), cancellationToken);
         // Reporting runs only when setup returns a parent task id. A null id counts as not
         // successful.
         var success = parentTaskId.HasValue && await _dispatcher.Send(new ReportLinkIntegrationCommand(parentTaskId.Value), cancellationToken);

         return success;
      }
      catch (Exception e) when (!cancellationToken.IsCancellationRequested)
      {
         _logger.LogError(e, "Link integration job failed");
         return false;
      }
   }

   /// <summary>
   /// Keeps the same trigger key, so the trigger is replaced in place. After the first retry, the
   /// 24-hour repeat is counted from the retry time.
   /// </summary>
   private static Task ScheduleRetry(IJobExecutionContext context) =>
      context.Scheduler.RescheduleJob(
         context.Trigger.Key,
         TriggerBuilder
            .Create()
            .WithIdentity(context.Trigger.Key)
            .ForJob(context.JobDetail)
            .StartAt(DateTimeOffset.UtcNow.Add(RetryInterval))
            .WithSimpleSchedule(x => x.WithInterval(ReportInterval).RepeatForever())
            .Build(),
         context.CancellationToken);
}
