/*
 * Holds one SignalR connection to the LiveLink hub for a single wait. WaitForNotificationsAsync
 * builds and starts the connection, reports online, then blocks until the private closed source is
 * cancelled, either by the hub's Closed event or by Close, and then stops and disposes the
 * connection. Each "Notify" message from the server is passed on through the Notification event. A
 * failed start returns at once, after forcing a client token refresh when the error text reports
 * 401. The closed source is never reset, so each instance serves one wait and callers build a new
 * Connection for each attempt.
 */
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Authentication;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.HostedServices.LiveLink
{
    public class Connection
    {
        /// <summary>
        /// Cancelled by HubConnectionClosed or Close; its wait handle is what
        /// WaitForNotificationsAsync blocks on.
        /// </summary>
        private readonly CancellationTokenSource _liveLinkConnectionClosed = new();
        private readonly IAuthService _authService;
        private readonly IConnectionStatusProvider _connectionStatusProvider;
        private readonly ILogger _logger;
        private readonly string _liveLinkUrl;

        public event EventHandler<NotifyDto> Notification;

        public Connection(IAuthService authService, IConnectionStatusProvider connectionStatusProvider, ILogger logger, string liveLinkUrl)
        {
            _authService = authService;
            _connectionStatusProvider = connectionStatusProvider;
            _logger = logger;
            _liveLinkUrl = liveLinkUrl;
        }

        // subscribe to incoming messages
        public async Task WaitForNotificationsAsync(CancellationToken cancellationToken)
        {
            var liveLinkConnection = CreateHubConnection();

            // Bounds StartAsync to three minutes; the linked source also ends the start when the
            // caller's token is cancelled.
            using var localCancellationToken = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, localCancellationToken.Token);

            try
            {
                _logger.LogInformation("Connecting to LiveLink server...");

                await liveLinkConnection.StartAsync(cts.Token);
                await _connectionStatusProvider.SetOnline();

                _logger.LogInformation("Connection to LiveLink established. Waiting for server notifications...");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to connect to LiveLink. Error: {message}", ex.Message);

                await liveLinkConnection.DisposeAsync();
                try
                {
                    // Matched on the status text inside the exception message, so the token is
                    // refreshed before the caller's next attempt; a failing refresh is swallowed
                    // and the method still returns.
                    if (ex.Message.Contains("401 (Unauthorized)"))
                    {
                        await _authService.ForceRefreshClientToken();
                    }
                    return;
                }
                catch
                {
                    return;
                }
            }

            // A thread-pool thread blocks on the closed source's wait handle while the current
            // thread waits on that task, until the hub closes or Close is called.
            var statusTask = Task.Run(() => _liveLinkConnectionClosed.Token.WaitHandle.WaitOne());
            Task.WhenAny(statusTask).Wait(cancellationToken);

            try
            {
                try
                {
                    await liveLinkConnection.StopAsync();
                    liveLinkConnection.Closed -= HubConnectionClosed;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Unable to close LiveLink connection. Error: {message}", ex.Message);

                    return;
                }
            }
            finally
            {
                await liveLinkConnection.DisposeAsync();
            }
        }

        /// <summary>Wakes the waiting thread as a server close does, which stops the connection.</summary>
        public void Close() => _liveLinkConnectionClosed.Cancel();

        private HubConnection CreateHubConnection()
        {
            var liveLinkConnection = new HubConnectionBuilder()
                .WithUrl(_liveLinkUrl, Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets, options =>
                {
                    // Called by the client library when it connects; each call asks the auth
                    // service for the current client token and sends its ReferenceToken.
                    options.AccessTokenProvider = async () =>
                    {
                        var token = await _authService.GetClientToken();
                        return token.ReferenceToken;
                    };
                    options.WebSocketConfiguration = socket =>
                    {
                        socket.KeepAliveInterval = TimeSpan.FromHours(1);
                    };
                })
                .AddMessagePackProtocol()
                .Build();

            liveLinkConnection.On<NotifyDto>("Notify", dto =>
            {
                Notification?.Invoke(this, dto);
            });

            // The client pings every 90 seconds and treats the server as gone after 3 minutes
            // without a message, which raises Closed and ends the wait.
            liveLinkConnection.KeepAliveInterval = TimeSpan.FromMinutes(1.5);
            liveLinkConnection.ServerTimeout = TimeSpan.FromMinutes(3);
            liveLinkConnection.Closed += HubConnectionClosed;


            return liveLinkConnection;
        }

        private Task HubConnectionClosed(Exception e)
        {
            _liveLinkConnectionClosed.Cancel();
            return _connectionStatusProvider.SetOffline();
        }
    }
}
