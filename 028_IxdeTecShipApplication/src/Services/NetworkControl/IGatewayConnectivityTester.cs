/*
 * Declares an asynchronous, cancellable online check for one gateway response entry.
 */
namespace IxdeTec.Ship.Application.Services.NetworkControl;

public interface IGatewayConnectivityTester
{
    Task<bool> CheckGatewayOnlineAsync(NetworkControlListGatewaysResponseDto gateway, CancellationToken stoppingToken);
}
