/*
 * Runs the LiveLink client loop for the host's lifetime. Each pass opens a service scope, resolves
 * the hub URL and publishes the installation info. It then builds a Connection from that scope's
 * auth and status services and waits on it, while server notifications are routed through
 * EventHandler to MediatR. When the wait ends without shutdown, the loop pauses 10 seconds and
 * starts over with a fresh scope and Connection. The latest Connection is kept in a field so
 * Reconnect can end the current wait from outside the loop.
 */
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.InstallationInfo;
using LanvoTec.Data.Common.Json;
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.HostedServices.LiveLink
{
    public class LiveLinkListenerService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILogger<LiveLinkListenerService> _logger;
        /// <summary>
        /// Points at the Connection of the current pass; it is replaced each pass and read only by
        /// Reconnect.
        /// </summary>
        private Connection _connection;

        public LiveLinkListenerService(
            IServiceProvider serviceProvider,
            IJsonSerializer jsonSerializer,
            ILogger<LiveLinkListenerService> logger)
        {
            _serviceProvider = serviceProvider;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Returns control to the host before the loop starts, so the first connection attempt
            // does not hold up the startup of other hosted services.
            await Task.Yield();

            _logger.LogInformation("Starting hosted service: {client}",  "LiveLink client");

            while (!cancellationToken.IsCancellationRequested)
            {
                // Each pass resolves its services from a fresh scope, which is disposed when the
                // pass ends.
                using var scope = _serviceProvider.CreateScope();

                var liveLinkUrl = await GetLiveLinkUrl(scope, cancellationToken);
                if (!await PublishInstallationInfo(scope))
                {
                    // Without the installation info the installation id and carriers stay unknown: try again.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    continue;
                }
                var connection = _connection = new Connection(scope.ServiceProvider.GetRequiredService<IAuthService>(), scope.ServiceProvider.GetRequiredService<IConnectionStatusProvider>(), _logger, liveLinkUrl);
                // Subscribed before the wait and removed after it, so a finished Connection no
                // longer routes notifications here.
                connection.Notification += EventHandler;
                await connection.WaitForNotificationsAsync(cancellationToken);

                connection.Notification -= EventHandler;

                // A lost connection, a failed start and a Reconnect call all reach this branch and
                // retry after 10 seconds.
                if (!cancellationToken.IsCancellationRequested)
                {
                    const int stepTime = 10;
                    _logger.LogWarning("LiveLink connection was lost. Waiting {time} seconds before retrying connection...", stepTime);
                    await Task.Delay(TimeSpan.FromSeconds(stepTime), cancellationToken);
                }
                else
                {
                    _logger.LogInformation("Shutdown requested. LiveLink connection was closed");
                    break;
                }
            }
        }

        /// <summary>
        /// Ends the current connection after a new installation is stored, so the loop reconnects with
        /// its token and publishes its installation info.
        /// </summary>
        public void Reconnect() => _connection?.Close();

        /// <summary>
        /// Async void, so every failure is caught inside and logged rather than thrown back into
        /// the notification path. Each message gets its own scope and mediator.
        /// </summary>
        private async void EventHandler(object sender, NotifyDto dto)
        {
            _logger.LogInformation("LiveLink push message: {topic} : {message}", dto.Topic, dto.Message);
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

                // Some topics first publish a typed message, and afterwards the message is also
                // published as a LiveLinkNotificationMessage. The exception is a RetrieveLogs for
                // this service, which returns early. For example, a RetrieveLogs whose ServiceName
                // is not "LanvoTec.Client" is not published as a logs request but is still
                // forwarded in the generic form.
                switch (dto.Topic)
                {
                    case "NewServiceVersionOrder":
                        await mediator.Publish(new UpdatesAvailableMessage()).ConfigureAwait(false);
                        break;

                    case "RetrieveLogs":
                        var retrieveLogsMessage = _jsonSerializer.Deserialize<LanvoTecRetrieveLogs>(dto.Message);
                        if (retrieveLogsMessage.ServiceName != "LanvoTec.Client") break;
                        await mediator.Publish(retrieveLogsMessage).ConfigureAwait(false);
                        return;

                    case "ClientAction.ServiceControl":
                        var serviceControlMessage = _jsonSerializer.Deserialize<ServiceControlMessage>(dto.Message);
                        await mediator.Publish(serviceControlMessage).ConfigureAwait(false);
                        break;
                }

                await mediator.Publish(new LiveLinkNotificationMessage(dto.Topic, dto.Message, dto.ServiceNames));
            }
            catch (Exception e)
            {
                // ServiceNames may be null, so the target list is logged only when present.
                if (dto.ServiceNames == null)
                    _logger.LogWarning("Could not send message with topic {topic} and message {message}. Got exception {exception}", dto.Topic, dto.Message, e.Message);
                else
                    _logger.LogWarning("Could not send message with topic {topic} and message {message} to services {services}. Got exception {exception}", dto.Topic, dto.Message, string.Join(", ", dto.ServiceNames), e.Message);
            }
        }

        /// <summary>
        /// Hands the cloud's installation info (installation id, carriers) to its handlers before each
        /// connection attempt; a failure is logged and returns false, so the attempt waits and starts again.
        /// </summary>
        private async Task<bool> PublishInstallationInfo(IServiceScope scope)
        {
            try
            {
                var installationInfo = await scope.ServiceProvider.GetRequiredService<IInstallationInfoService>().GetInstallationInfo();
                await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(new InstallationInfoChangedMessage(installationInfo));
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning("Unable to get installation info. Error: {message}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Polls the cloud service every 10 seconds until it yields a URI, then appends the hub
        /// path "LiveLink" directly to its text with no separator added. Cancellation is checked
        /// between polls and ends in a TaskCanceledException that leaves ExecuteAsync.
        /// </summary>
        private async Task<string> GetLiveLinkUrl(IServiceScope scope, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var garratoCloudService = scope.ServiceProvider.GetService<IGarratoCloudService>();
                var uri = garratoCloudService.LiveLinkUrl();

                if (uri != null)
                {
                    return $"{uri?.ToString()}LiveLink";
                }

                const int retryingSeconds = 10;
                _logger.LogError("Unable to get URL to LiveLink service. Retrying in {seconds} seconds.", retryingSeconds);
                await Task.Delay(1000 * retryingSeconds);
            }

            throw new TaskCanceledException();
        }
    }
}
