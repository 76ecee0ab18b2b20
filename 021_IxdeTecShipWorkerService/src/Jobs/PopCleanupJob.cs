/*
 * Quartz job that runs POP3 folder cleanup by sending DeletePopFoldersCommand through MediatR.
 */
using IxdeTec.Ship.Worker.Service.Domain.Pop.Commands;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[PersistJobDataAfterExecution]
internal class PopCleanupJob : IJob
{
   private readonly IMediator _mediator;
   private readonly ILogger<PopCleanupJob> _logger;

   public PopCleanupJob(IMediator mediator, ILogger<PopCleanupJob> logger)
   {
      _mediator = mediator;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      // Serilog events logged on this async flow inside the block carry JobName
      // "POP3CleanupService". Disposing the block removes the property again.
      using (LogContext.PushProperty("JobName", "POP3CleanupService"))
      {
         _logger.LogInformation("Executing POP3 cleanup job");

         await _mediator.Send(new DeletePopFoldersCommand());
      }
   }

}
