/*
 * SyncConfigurationAsync returns a nullable config that callers must null-check. UpdateConfigAsync
 * reports its outcome as a bool.
 */
using IxdeTec.Ship.Common.Domain.NetworkControl;

namespace IxdeTec.Ship.Application.Services.NetworkControl;
public interface INetworkControlConfigManager
{
    Task<INetworkControlClientConfig?> SyncConfigurationAsync(CancellationToken cancellationToken);
    Task<bool> UpdateConfigAsync(INetworkControlClientConfig newConfig, CancellationToken cancellationToken);
}
