/*
 * Quartz job that asks MediatR to sort pending mail each time it fires.
 * DisallowConcurrentExecution keeps a slow run from overlapping the next, and the scheduler's
 * cancellation token is passed to the handler.
 */
using IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;

namespace IxdeTec.Ship.Worker.Service.Jobs;

[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public class MailSorterJob: IJob
{
   private readonly IMediator _mediator;
   private readonly ILogger<MailSorterJob> _logger;

   public MailSorterJob(IMediator mediator, ILogger<MailSorterJob> logger)
   {
      _mediator = mediator;
      _logger = logger;
   }

   public async Task Execute(IJobExecutionContext context)
   {
      _logger.LogDebug("Running job to sort pending mails");

      await _mediator.Send(new SortMailCommand(), context.CancellationToken);
   }
}
