using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.Application.Infrastructure;

namespace IxdeTec.Ship.Application.Services.NetworkControl;

public class GatewayConnectivityTester : IGatewayConnectivityTester
{
    private readonly ILogger<GatewayConnectivityTester> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(5);
    private readonly int _retries = 3;
    private readonly int _port;
    private readonly string _ip = "203.0.113.51";
    private const string _expectedRespMsg = "abcdefghijklmnopqrstuvwabcdefghi";

    /// <summary>
    /// Constructor for GatewayConnectivityTester.
    /// Initializes the tester with configuration settings for ping timeout, retries, and IP address.
    /// Values are read from IConfiguration under the "NetworkControl:Ping" section.
    /// If values are missing, defaults are used.
    /// </summary>
    /// <param name="logger">Logger used for logging connectivity results and errors.</param>
    /// <param name="serviceProvider">Service provider to resolve required dependencies.</param>
    public GatewayConnectivityTester(ILogger<GatewayConnectivityTester> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        var config = _serviceProvider.GetRequiredService<IConfiguration>();
        // Missing keys fall back to 5000 ms, the field's retry value of 3, and the field's default
        // address.
        _timeout = TimeSpan.FromMilliseconds(config.GetValue<int?>("NetworkControl:Ping:TimeoutMs") ?? 5000);
        // A configured value of zero or less skips the loop, so every gateway is reported offline.
        _retries = config.GetValue<int?>("NetworkControl:Ping:Retries") ?? _retries;
        _ip = config.GetValue<string>("NetworkControl:Ping:IP") ?? _ip;
        if (string.IsNullOrEmpty(_ip))
        {
            _logger.LogWarning("Empty IP address configured for ping, using default");
            _ip = "203.0.113.51";
        }
    }

    /// <summary>
    /// Checks if the specified gateway is online by attempting to ping it multiple times.
    /// Implements retry logic and validates the response secret.
    /// </summary>
    /// <param name="gateway">The gateway to check for connectivity.</param>
    /// <param name="stoppingToken">Cancellation token to support task abortion.</param>
    /// <returns>True if the gateway responds to at least one valid ping; otherwise, false.</returns>
    public async Task<bool> CheckGatewayOnlineAsync(NetworkControlListGatewaysResponseDto gateway, CancellationToken stoppingToken)
    {
        // The gateway is locked for testing before any ping. If the lock fails, the gateway is
        // reported offline without pinging.
        if (!await LockGateway(true, gateway, stoppingToken))
        {
            return false;
        }

        try
        {
            // Try pinging the gateway multiple times
            for (var i = 0; i < _retries; i++)
            {
                // Every ping goes to the configured test address, not to gateway.GatewayIp. The
                // lock set above routes that traffic through this gateway.
                using var _ping = new Ping();
                var startTime = DateTime.UtcNow;
                // A null buffer sends the default ping payload. The reply is then checked against
                // a fixed string.
                var reply = await _ping.SendPingAsync(_ip, _timeout, null, null, stoppingToken);
                var duration = DateTime.UtcNow - startTime;
                if (reply.Status == IPStatus.Success)
                {
                    var respMsg = System.Text.Encoding.UTF8.GetString(reply.Buffer);
                    // An echo that succeeds with a different payload counts as a failed attempt,
                    // not as online.
                    if (respMsg == _expectedRespMsg)
                    {
                        _logger.LogInformation(
                            "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) is online. Ping received in (msec): {duration}.",
                            GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp,
                            duration.TotalMilliseconds);
                        // Returning here still runs the finally block, so the gateway is unlocked.
                        return true;
                    }

                    _logger.LogWarning(
                        "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) responded with an incorrect server secret: {value}. This could indicate that the response is faked. Expected response: {secret}, Ping received in (msec): {duration}.",
                        GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp,
                        respMsg, _expectedRespMsg, duration.TotalMilliseconds);
                }
                else
                {
                    _logger.LogInformation(
                        "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) did not respond to ping. Status: {status}. Time-out (msec): {duration}. Retrying...",
                        GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp, reply.Status,
                        duration.TotalMilliseconds);
                }

                // if we waited less than the timeout for the ping we need to sleep for the remaining time
                if (duration < _timeout)
                {
                    // Each attempt is padded to take at least the full timeout. With defaults, an
                    // offline gateway takes about 3 × 5 s = 15 s.
                    await Task.Delay(_timeout - duration, stoppingToken);
                }
            }

            _logger.LogInformation(
                "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) is offline, did not respond to ping after {Retries} retries.",
                GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp, _retries);
        }
        finally
        {
            // Unlock runs with the same token. If the token is already cancelled, the unlock may
            // not go through.
            await LockGateway(false, gateway, stoppingToken);
        }

        return false;
    }

    /// <summary>
    /// Attempts to lock or unlock the specified gateway via the network control client.
    /// Logs the action and any errors encountered.
    /// </summary>
    /// <param name="isLocked">True to lock the gateway; false to unlock.</param>
    /// <param name="gateway">The gateway to lock or unlock.</param>
    /// <param name="stoppingToken">Cancellation token to support task abortion.</param>
    /// <returns>True if the operation was successful; otherwise, false.</returns>
    private async Task<bool> LockGateway(bool isLocked, NetworkControlListGatewaysResponseDto gateway,
        CancellationToken stoppingToken)
    {
        var networkControlClient = _serviceProvider.GetRequiredService<INetworkControlClient>();
        _logger.LogDebug("{Action} gateway {GwName} (MAC: {GwMac}, IP: {GwIp})", isLocked ? "lock" : "unlock",
            gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp);
        var (_, result) = await networkControlClient.SetTestGatewayAsync(gateway.GatewayIp, isLocked,
            ProtocolType.Icmp, _ip, (uint)_port, stoppingToken);
        // A non-null result from the client is treated as an error.
        if (result is not null)
        {
            _logger.LogError("Error while {Action} gateway {GwName}  (MAC: {GwMac}, IP: {GwIp}): {ErrorMsg}",
                isLocked ? "locking" : "unlocking", gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp,
                result.Message);
            return false;
        }

        return true;
    }
}
