/*
 * Quartz job that hands the disabling of expired role app passwords to a MediatR handler, passing
 * the scheduler's cancellation token through. An exception from the handler reaches Quartz, and
 * the finish message is then not logged.
 */
using IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;
using IxdeTec.Ship.Worker.Service.Domain.RoleAppPassword;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[PersistJobDataAfterExecution]
internal class DisableRoleAppPasswordJob: IJob
{
   private readonly IMediator _mediator;
   private readonly ILogger<DisableRoleAppPasswordJob> _logger;

   public DisableRoleAppPasswordJob(IMediator mediator, ILogger<DisableRoleAppPasswordJob> logger)
   {
      _mediator = mediator;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      _logger.LogDebug("Starting disable role app password job");
      await _mediator.Send(new DisableExpiredRoleAppPasswords(), context.CancellationToken);
      _logger.LogInformation("Finished disable role app password job");
   }
}
