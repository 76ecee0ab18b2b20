/*
 * Receives gateway speed datagrams over UDP, parses each one and records every parsed reading in
 * the speed tracker until cancellation. Startup binds to the configured address on the preferred
 * port, or on an OS-assigned port when that fails. In that fallback case on Windows, the new port
 * is written to the registry and Network Control is asked to refresh, with retries. The receive
 * loop counts packets and distinct gateways and logs a summary about once a minute. The socket is
 * closed when the loop ends, whether by cancellation or by error.
 */
using System.Net;
using System.Net.Sockets;
using IxdeTec.Ship.Application;
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using IxdeTec.Ship.Application.Services.NetworkControl;
using IxdeTec.Ship.Common.Domain.NetworkControl;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.API.GatewaySpeed;

public class GatewaySpeedUdpListener(
    IOptions<GatewaySpeedListenerOptions> options,
    IGatewaySpeedMessageParser messageParser,
    IGatewaySpeedTracker speedTracker,
    INetworkControlClient networkControlClient,
    ILogger<GatewaySpeedUdpListener> logger) : IGatewaySpeedUdpListener
{
    /// <summary>
    /// Set only by InitializeUdpClientAsync and closed when listening ends.
    /// </summary>
    private UdpClient? _udpClient;
    private readonly IPAddress _bindAddress = ResolveBindAddress(options.Value.BindAddress ?? "127.0.0.1", logger);
    private DateTime _lastSummaryTime;
    private int _packetCount;
    /// <summary>
    /// Distinct gateway ids seen since the last summary; a plain HashSet, touched only inside the
    /// receive loop.
    /// </summary>
    private readonly HashSet<long> _activeGateways = [];
    private readonly TimeSpan _summaryInterval = TimeSpan.FromSeconds(60);

    private static IPAddress ResolveBindAddress(string configuredAddress, ILogger logger)
    {
        if (IPAddress.TryParse(configuredAddress, out var address))
        {
            return address;
        }

        logger.LogWarning("[{ClassName}] Invalid bind address '{ConfiguredAddress}', falling back to {FallbackAddress}",
            nameof(GatewaySpeedUdpListener), configuredAddress, IPAddress.Loopback);
        return IPAddress.Loopback;
    }

    /// <summary>
    /// Binds the socket, resets the summary counters, then receives until the token is cancelled or
    /// an exception escapes.
    /// </summary>
    public async Task StartListeningAsync(CancellationToken cancellationToken)
    {
        try
        {
            await InitializeUdpClientAsync(cancellationToken);
            // A defensive check: InitializeUdpClientAsync either assigns a client or throws.
            if (_udpClient == null)
            {
                throw new InvalidOperationException("Failed to initialize UDP client");
            }
            
            _lastSummaryTime = DateTime.UtcNow;
            _packetCount = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation surfaces here as OperationCanceledException and ends the loop
                // through the catch below.
                var result = await _udpClient.ReceiveAsync(cancellationToken);
                logger.LogDebug("[{ClassName}] Received message from {RemoteEndPoint}", nameof(GatewaySpeedUdpListener), result.RemoteEndPoint);
                var messageResult = messageParser.Parse(result.Buffer);
                // An unparsable datagram is logged and skipped without counting toward the
                // summary.
                if (!messageResult.Success)
                {
                    logger.LogWarning("[{ClassName}] Failed to parse message from {RemoteEndPoint}: {ErrorMessage}", nameof(GatewaySpeedUdpListener),
                        result.RemoteEndPoint, messageResult.ErrorMessage);
                    continue;
                }

                foreach (var speedData in messageResult.SpeedData)
                {
                    // Each parsed reading goes to the tracker on its own; one datagram can hold
                    // readings for several gateways.
                    speedTracker.UpdateSpeed(speedData);
                    _activeGateways.Add(speedData.GatewayId);
                    logger.LogDebug(
                        "[{ClassName}] Updated speed for gateway {GatewayId}: Down={DownloadSpeed} Kbps, Up={UploadSpeed} Kbps", nameof(GatewaySpeedUdpListener),
                        speedData.GatewayId, speedData.DownloadSpeedKbps, speedData.UploadSpeedKbps);
                }
                
                _packetCount++;

                // The interval is checked only after a packet arrives, so quiet periods delay the
                // summary and the reported seconds can exceed 60.
                var elapsed = DateTime.UtcNow - _lastSummaryTime;
                if (elapsed >= _summaryInterval)
                {
                    logger.LogInformation(
                        "[{ClassName}] Gateway Speed Summary: Received {PacketCount} packets in last {Seconds}s, tracking {GatewayCount} active gateways",
                        nameof(GatewaySpeedUdpListener), 
                        _packetCount,
                        (int)elapsed.TotalSeconds,
                        _activeGateways.Count);
                    
                    // Both counters reset together, so each summary covers the same window.
                    _packetCount = 0;
                    _activeGateways.Clear();
                    _lastSummaryTime = DateTime.UtcNow;
                }
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("[{ClassName}] Stopping UDP listener due to cancellation request", nameof(GatewaySpeedUdpListener));
        }
        finally
        {
            // Runs on every exit path; exceptions other than cancellation still propagate after
            // the socket closes.
            _udpClient?.Close();
        }
    }

    private async Task InitializeUdpClientAsync(CancellationToken cancellationToken)
    {
        // Port 0 below asks the OS for any free port; the real number is read back from the
        // socket's local endpoint.
        var preferredPort = ServiceConstants.GatewaySpeedUdpPortNumber;
        UdpClient? client = null;
        var boundPort = 0;
        
        // Try preferred port first
        var (tryClient, success) = TryBindToPort(_bindAddress, preferredPort);
        client = tryClient;
        if (success)
        {
            boundPort = preferredPort;
            logger.LogInformation("[{ClassName}] Successfully bound to default port {Port}", nameof(GatewaySpeedUdpListener), boundPort);
        }
        else
        {
            logger.LogWarning("[{ClassName}] Default port {Port} is unavailable, requesting OS-assigned port", nameof(GatewaySpeedUdpListener), preferredPort);
        }

        // Fallback to OS-assigned port if preferred failed
        if (client == null)
        {
            (tryClient, success) = TryBindToPort(_bindAddress, 0);
            client = tryClient;
            // The pattern also treats a local endpoint that is not an IPEndPoint as a bind
            // failure.
            if (success && client?.Client.LocalEndPoint is IPEndPoint ep)
            {
                boundPort = ep.Port;
                logger.LogInformation("[{ClassName}] Successfully bound to OS-assigned port {Port}", nameof(GatewaySpeedUdpListener), boundPort);
            }
            else
            {
                logger.LogError("[{ClassName}] Failed to bind to any port", nameof(GatewaySpeedUdpListener));
                throw new InvalidOperationException("Unable to bind UDP listener to any port");
            }
        }

        // Dispose old client and assign new one
        _udpClient?.Close();
        _udpClient = client;

        // Update registry and notify Network Control if port changed
        if (preferredPort != boundPort)
        {
            // Awaited before returning, so a slow notification with its retries delays the start
            // of receiving.
            await UpdateRegistryAndNotifyAsync(boundPort, cancellationToken);
        }

        logger.LogInformation("[{ClassName}] Gateway Speed UDP Listener initialized on {BindAddress}:{Port}", nameof(GatewaySpeedUdpListener), _bindAddress, boundPort);
    }

    /// <summary>
    /// Returns the bound client, or null with false when binding raises a SocketException, such as
    /// a port in use; other exception types propagate.
    /// </summary>
    private (UdpClient? Client, bool Success) TryBindToPort(IPAddress address, int port)
    {
        try
        {
            var endpoint = new IPEndPoint(address, port);
            var client = new UdpClient(endpoint);
            return (client, true);
        }
        catch (SocketException ex)
        {
            logger.LogDebug("[{ClassName}] Failed to bind to port {Port}: {Message}", nameof(GatewaySpeedUdpListener), port, ex.Message);
            return (null, false);
        }
    }

    private async Task UpdateRegistryAndNotifyAsync(int newPort, CancellationToken cancellationToken)
    {
        // The registry exists only on Windows, so elsewhere the port change is neither stored nor
        // announced.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            logger.LogDebug("[{ClassName}] Skipping registry update on non-Windows platform", nameof(GatewaySpeedUdpListener));
            return;
        }

        var registrySuccess = NetworkControlRegistryCommon.SetUdpSpeedPort(newPort);
        // Notification is attempted only after the port is stored.
        if (!registrySuccess)
        {
            logger.LogError(
                "[{ClassName}] Failed to write port {Port} to registry. Network Control may not receive speed data.",
                nameof(GatewaySpeedUdpListener),
                newPort);
            return;
        }

        logger.LogInformation(
            "[{ClassName}] Updated registry with new port: {Port}",
            nameof(GatewaySpeedUdpListener),
            newPort);

        await NotifyNetworkControlWithRetryAsync(cancellationToken);
    }

    private async Task NotifyNetworkControlWithRetryAsync(CancellationToken cancellationToken)
    {
        // Waits come only before retries: attempt 1 runs at once, attempt 2 after delays[0] = 500
        // ms, and attempt 3 after delays[1] = 1000 ms.
        int[] delays = [500, 1000, 5000];
        var maxAttempts = delays.Length;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // A thrown exception, cancellation included, is logged and counted like a failed
            // result, so the loop goes on to the next attempt.
            try
            {
                if (attempt > 0)
                {
                    await Task.Delay(delays[attempt - 1], cancellationToken);
                }

                logger.LogDebug("[{ClassName}] Notifying Network Control (attempt {Attempt}/{MaxAttempts})", nameof(GatewaySpeedUdpListener), attempt + 1, maxAttempts);

                // RefreshFromDb reports failure as a tuple; a false result with no error is logged
                // as "Unknown error".
                var (success, error) = await networkControlClient.RefreshFromDb(cancellationToken);
                if (success)
                {
                    logger.LogInformation("[{ClassName}] Successfully notified Network Control to refresh configuration", nameof(GatewaySpeedUdpListener));
                    return;
                }

                logger.LogWarning(
                    "[{ClassName}] Network Control refresh returned failure: {Error} (attempt {Attempt}/{MaxAttempts})", nameof(GatewaySpeedUdpListener),
                    error?.Message ?? "Unknown error",
                    attempt + 1,
                    maxAttempts);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[{ClassName}] Failed to notify Network Control (attempt {Attempt}/{MaxAttempts}): {Message}", nameof(GatewaySpeedUdpListener),
                    attempt + 1, maxAttempts, ex.Message);
            }
        }

        // Reached only when no attempt succeeded; the method returns normally rather than
        // throwing.
        logger.LogError(
            "[{ClassName}] Failed to notify Network Control after {MaxAttempts} attempts. May not receive speed data until next database refresh.",
            nameof(GatewaySpeedUdpListener),
            maxAttempts);
    }
}
