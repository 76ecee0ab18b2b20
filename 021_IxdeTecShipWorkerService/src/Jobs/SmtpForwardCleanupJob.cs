/*
 * Quartz job that triggers cleanup of SMTP forward folders by sending
 * DeleteSmtpForwardFoldersCommand through MediatR.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;
using IxdeTec.Ship.Worker.Service.Domain.SmtpForward.Command;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[PersistJobDataAfterExecution]
internal class SmtpForwardCleanupJob : IJob
{
   private readonly ILogger<SmtpForwardCleanupJob> _logger;
   private readonly IMediator _mediator;

   public SmtpForwardCleanupJob(ILogger<SmtpForwardCleanupJob> logger, IMediator mediator)
   {
      _logger = logger;
      _mediator = mediator;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      // Events logged on this async flow inside the block carry JobName "SmtpForwardCleanupJob".
      // The property is removed when the block is disposed.
      using (LogContext.PushProperty("JobName", "SmtpForwardCleanupJob"))
      {
         _logger.LogInformation("Executing SMTP forward cleanup job");
         await _mediator.Send(new DeleteSmtpForwardFoldersCommand());
      }
   }

}
