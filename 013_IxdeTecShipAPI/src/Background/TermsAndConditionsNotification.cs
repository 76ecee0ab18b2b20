/*
 * Reacts to LanvoTec notifications published through MediatR by running the same update check that
 * TermsAndConditionWorker runs hourly. An update therefore does not wait for the next poll.
 */
namespace IxdeTec.Ship.API.Background
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using IxdeTec.Ship.API.Services.TermsAndConditions;
    using LanvoTec.Messages;
    using MediatR;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Handles every LanvoTec notification but acts only on the quota terms-and-conditions
    /// topic; all other topics return without doing anything.
    /// </summary>
    public class TermsAndConditionsNotification : INotificationHandler<LanvoTecNotification>
    {
        private readonly ILogger<TermsAndConditionsNotification> _logger;
        private readonly IServiceProvider _serviceProvider;

        public TermsAndConditionsNotification(ILogger<TermsAndConditionsNotification> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
        {
            // The topic test is an exact, case-sensitive string comparison.
            if (notification.Topic == "NetworkControl.QuotaTermsAndConditions")
            {
                _logger.LogInformation("[{Service}] Received terms and conditions update notification from LanvoTec", nameof(TermsAndConditionsNotification));

                try
                {
                    // Each notification gets its own async scope, so the cloud service is resolved
                    // and disposed per message.
                    await using var scope = _serviceProvider.CreateAsyncScope();
                    var termsAndConditionsCloudService = scope.ServiceProvider.GetRequiredService<ITermsAndConditionsCloudService>();
                    // A false result only produces a warning. Exceptions are logged here and not
                    // passed back to the publisher of the notification.
                    var result = await termsAndConditionsCloudService.CheckAndUpdateTermsAndConditions(cancellationToken);
                    if (!result)
                    {
                        _logger.LogWarning("[{Service}] Failed to update terms and conditions after receiving notification", nameof(TermsAndConditionsNotification));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{Service}] Error updating terms and conditions: {Message}", nameof(TermsAndConditionsNotification), ex.Message);
                }
            }
        }
    }
}
