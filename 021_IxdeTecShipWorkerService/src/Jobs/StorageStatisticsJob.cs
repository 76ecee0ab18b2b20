/*
 * Quartz job that reads mail store statistics and folder sizes through MediatR queries, then
 * writes per-user and total figures through two upsert commands. The per-user upsert runs only
 * when there are users. The total storage upsert runs in every case, with the vessel id taken from
 * the statistics. A failed upsert is logged as a warning. An exception anywhere is logged and not
 * rethrown, so Quartz records the run as completed.
 */
using IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;
using IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;
using IxdeTec.Ship.Worker.Service.Domain.Storage;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[PersistJobDataAfterExecution]
internal class StorageStatisticsJob : IJob
{
   private readonly IMediator _mediator;
   private readonly ILogger<StorageStatisticsJob> _logger;

   public StorageStatisticsJob(IMediator mediator, ILogger<StorageStatisticsJob> logger)
   {
      _mediator = mediator;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      using (LogContext.PushProperty("JobName", "MailStoreStatisticsService"))
      {
         try
         {
            _logger.LogInformation("Executing MailStoreStatistics job at {Time}", DateTime.UtcNow);

            // Collect mail store statistics
            var mailStoreStatistics = await _mediator.Send(new GetMailStoreStatistics());

            // Get folder size information
            var folderSizes = await _mediator.Send(new GetFolderSizes());

            // An empty per-user list skips only this command; totals are still written below.
            if (mailStoreStatistics.PerUserStatistics.Any())
            {
               var mailSuccess = await _mediator.Send(new UpsertMailStoreUserStatisticsCommand(mailStoreStatistics.PerUserStatistics, mailStoreStatistics.VesselId));

               if (mailSuccess)
               {
                  _logger.LogInformation("Mail user statistics updated successfully");
               }
               else
               {
                  _logger.LogWarning("Failed to update mail user statistics");
               }
            }

            var storageSuccess = await _mediator.Send(new UpsertStorageStatisticsCommand(mailStoreStatistics.VesselId, mailStoreStatistics.TotalMailStoreStatistics, folderSizes));

            if (storageSuccess)
            {
               _logger.LogInformation("Total storage statistics updated successfully");
            }
            else
            {
               _logger.LogWarning("Failed to update total storage statistics");
            }
         }
         catch (Exception ex)
         {
            // Swallowing the exception here means a failing query or command ends the run quietly.
            // The job fires again only on its normal schedule.
            _logger.LogError(ex, "Failed to update storage statistics at {CurrentTime}.", DateTime.UtcNow);
         }
      }
   }
}
