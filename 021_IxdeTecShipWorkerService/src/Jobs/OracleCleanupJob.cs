/*
 * Quartz job that sends DeleteOracleWasteCommand through MediatR. Log events written meanwhile are
 * tagged with a JobName property through the Serilog log context.
 */
using IxdeTec.Ship.Worker.Service.Domain.Oracle.Commands;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[PersistJobDataAfterExecution]
internal class OracleCleanupJob : IJob
{
   private readonly IMediator _mediator;
   private readonly ILogger<OracleCleanupJob> _logger;

   public OracleCleanupJob(IMediator mediator, ILogger<OracleCleanupJob> logger)
   {
      _mediator = mediator;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      // The property is dropped when the using block ends, so only this run's events carry it.
      using (LogContext.PushProperty("JobName", "OracleCleanupService"))
      {
         _logger.LogInformation("Executing Oracle cleanup job");

         var finished = await _mediator.Send(new DeleteOracleWasteCommand());
      }
   }
}
