/*
 * Runs once when the host starts. It picks the enabled, available-for-use equipment entry with the
 * lowest Priority value and stores that entry's ConfigurationId as the default carrier.
 * ExecuteAsync returns after this single pass, with no loop. The mediator is resolved from a scope
 * created for this pass and disposed when the work ends.
 */
namespace IxdeTec.Ship.API.Background.OneTime
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using IxdeTec.Ship.Application.Domain.Carrier.Commands;
    using IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;
    using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
    using MediatR;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    public class SetDefaultCarrierIdWorker : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SetDefaultCarrierIdWorker> _logger;

        public SetDefaultCarrierIdWorker(
           IServiceProvider serviceProvider,
           ILogger<SetDefaultCarrierIdWorker> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            return DoWorkAsync(cancellationToken);
        }

        private async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            using var scope = _serviceProvider.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            try
            {
                var carriers = await mediator.Send(new GetEquipmentQuery(), cancellationToken);
                // Example: available entries with priorities 3, 1 and 2 select the one with 1, and
                // ties go to the first in query order. No match gives null, and then nothing is
                // written or logged.
                var carrier = carriers
                    .Where(carrier => !carrier.Disabled && carrier.EquipmentRowStatus == (int)EquipmentRowStatus.AvailableForUse)
                    .MinBy(carrier => carrier.Priority);
                if (carrier is not null)
                {
                    await mediator.Send(new SetDefaultCarrierIdCommand { DefaultCarrierId = carrier.ConfigurationId }, cancellationToken);

                    _logger.LogInformation("[{ClassName}] Default carrier id successfully set.", nameof(SetDefaultCarrierIdWorker));
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so a failure here does not stop the host; no
                // retry follows.
                _logger.LogError("[{ClassName}] Error occured during setting default carrier id: {Exception}", nameof(SetDefaultCarrierIdCommand), exception);
            }
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("[{ClassName}] Service is starting.", nameof(SetDefaultCarrierIdWorker));
            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("[{ClassName}] Service is stopping.", nameof(SetDefaultCarrierIdWorker));
            await base.StopAsync(cancellationToken);
        }
    }
}
