/*
 * Hosted background service that opens a SignalR hub connection and turns each server callback
 * into a MediatR notification. ExecuteAsync builds the connection with identifying headers, wires
 * the close and reconnect events and three server-invoked handlers, then calls Connect. Connect
 * retries StartAsync every five seconds and, once started, publishes a connection-opened
 * notification. When the connection closes, a closed notification is published and Connect runs
 * again without a cancellation token. Every handler publishes with CancellationToken.None, so a
 * publish is not cut short by host shutdown.
 */
using System.Text.Json;

using MediatR;

using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using LanvoTec.Messages;
using LanvoTec.Utils;

namespace LanvoTec.ClientNotification
{
    public class NotificationListener : BackgroundService
    {
        /// <summary>
        /// Assigned only in ExecuteAsync; Connect and the event handlers assume it is already
        /// built.
        /// </summary>
        private HubConnection _connection;
        private readonly IMediator _mediator;
        private readonly ILogger<NotificationListener> _logger;
        private ClientNotificationOptions _options;

        public NotificationListener(
            IOptions<ClientNotificationOptions> options,
            IMediator mediator,
            ILogger<NotificationListener> logger)
        {
            _logger = logger;
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _mediator = mediator;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Until the first await, ExecuteAsync runs synchronously inside host startup, so
            // yielding here keeps the connection setup from holding up other services.
            await Task.Yield();
            // same pattern as logging StartAsync: https://github.com/dotnet/runtime/blob/main/src/libraries/Microsoft.Extensions.Hosting/src/Internal/Host.cs#L258

            try
            {
                _connection = new HubConnectionBuilder()
                .WithUrl(_options.LanvoTecUrl, options =>
                 {
                     // The server receives the client name and the comma-joined subscribed message
                     // types, for example "A,B", as request headers.
                     options.Headers.Add("X-DP-CLIENT", _options.ClientName);
                     options.Headers.Add("X-DP-MESSAGES", _options.ToString());
                 })
                .Build();

                _connection.Closed += HandleClosedConnection;
                _connection.Reconnected += HandleReconnected;

                // Each hub method name and its argument types must match what the server invokes,
                // or the callback is not delivered.
                _connection.On<string, string>("NotifyClient", HandleNotifyClient);
                _connection.On<Guid, string, IEnumerable<Guid>>("CarrierChanged", HandleCarrierChanged);
                _connection.On<bool>("LiveLinkStatus", HandleLiveLinkStatus);
                await Connect(cancellationToken);
            }
            catch (Exception ex)
            {
                // A failure while building or connecting is only logged, and the service then ends
                // without retrying.
                _logger.LogError(ex, "Unable to connect to client notification");
            }
        }

        private async Task Connect(CancellationToken cancellationToken)
        {
            // A fixed five-second wait is used between attempts, with no backoff.
            var delay = TimeSpan.FromSeconds(5);
            while (true)
            {
                try
                {
                    if (_connection.State != HubConnectionState.Connected)
                    {
                        _logger.LogDebug("Trying to connect to LanvoTec Client");
                        await _connection.StartAsync(cancellationToken);
                        break;
                    }
                }
                catch when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                    _logger.LogDebug("Failed to connect to LanvoTec Client; Trying again in {DelayInSeconds} seconds", delay.TotalSeconds);
                    await Task.Delay(delay, cancellationToken);
                }
            }
            _logger.LogInformation("Connection to LanvoTec Client established");
            // This is reached only after StartAsync has succeeded.
            await _mediator.Publish(new LanvoTecConnectionOpened(), CancellationToken.None)
                .ConfigureAwait(false);
        }

        private async Task HandleNotifyClient(string topic, string message)
        {
            _logger.LogDebug("Got notification {Topic} with message '{Message}'", topic, message);

            // RetrieveLogs is handled specially only while the static feature switch is on;
            // otherwise it falls through and is published as a generic LanvoTecNotification.
            if (topic == "RetrieveLogs" && Features.RetrieveLogs)
            {
                // The serializer runs with default options, so JSON property names must match the
                // type's names exactly, including case.
                var retrieveLogsMessage = JsonSerializer.Deserialize<LanvoTecRetrieveLogs>(message, options: null);
                await _mediator.Publish(retrieveLogsMessage, CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }

            await _mediator.Publish(new LanvoTecNotification(topic, message), CancellationToken.None)
                .ConfigureAwait(false);
        }

        private async Task HandleCarrierChanged(Guid id, string providerName, IEnumerable<Guid> configuredProviders)
        {
            _logger.LogDebug("Got new Carrier change notification; ProviderId :{ProviderId}, ProviderName: {ProviderName}", id, providerName);
            // A null provider list becomes an empty array, so subscribers always receive an array.
            await _mediator.Publish(new LanvoTecCarrierChanged(id, providerName, configuredProviders?.ToArray() ?? Array.Empty<Guid>()), CancellationToken.None)
                 .ConfigureAwait(false);
        }
        private async Task HandleLiveLinkStatus(bool connected)
        {
            _logger.LogDebug("LiveLink status changed - Connected: {connected}", connected);
            await _mediator.Publish(new LanvoTecLiveLinkStatus(connected), CancellationToken.None)
                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Subscribers hear about the loss before reconnection begins.
        /// </summary>
        private async Task HandleClosedConnection(Exception? exception)
        {
            _logger.LogWarning("Connection to LanvoTec Client lost; Trying to reconnect.");
            await _mediator.Publish(new LanvoTecConnectionClosed(), CancellationToken.None)
                .ConfigureAwait(false);
            // A default token cannot be cancelled, so the retries here continue until a start
            // succeeds.
            await Connect(default);
        }
        private async Task HandleReconnected(string? arg)
        {
            _logger.LogInformation("Connection to LanvoTec Client reestablished");
            // This publishes the same opened notification as Connect, so subscribers react the
            // same way whichever path restored the link.
            await _mediator.Publish(new LanvoTecConnectionOpened(), CancellationToken.None)
                .ConfigureAwait(false);
        }

    }
}
