/*
 * Most network control operations return a tuple of a result and an ErrorResult, so callers need
 * to inspect both parts. SendCommandAsync is the exception and returns a plain string. The
 * System.Net.Sockets import supplies the ProtocolType used by the test gateway call.
 */
using IxdeTec.Ship.Application.Infrastructure;
using System.Net.Sockets;

namespace IxdeTec.Ship.Application.Services.NetworkControl;

/// <summary>
/// Client to interact with the Network Control module.
/// </summary>
public interface INetworkControlClient
{
    Task<(bool, ErrorResult)> IsEnabledAsync(CancellationToken cancellationToken);

    Task<(bool, ErrorResult)> ConnectAsync(CancellationToken cancellationToken);

    Task<string> SendCommandAsync(string command, CancellationToken cancellationToken);
    Task<(IEnumerable<NetworkControlListGatewaysResponseDto>, ErrorResult)> ListGatewaysAsync(CancellationToken cancellationToken);
    Task<(bool, ErrorResult)> RefreshFromDb(CancellationToken cancellationToken);
    Task<(SetGatewayResponseDto, ErrorResult)> SetGatewayAsync(bool approved, string gatewayIp, CancellationToken cancellationToken);

    /// <summary>
    /// destinationPort defaults to 0 and the cancellation token to default, so callers may omit
    /// both.
    /// </summary>
    Task<(TestGatewayResponseDto, ErrorResult)> SetTestGatewayAsync(string gatewayIp, bool isLocked, ProtocolType protocol, string destinationIp, uint destinationPort = 0, CancellationToken cancellationToken = default);
}
