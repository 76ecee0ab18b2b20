/*
 * Contract for connectivity probes: DNS resolution returning a success flag with addresses,
 * connection attempts to one address or several on a ushort port, and a cancellable test of
 * reaching a Uri through a proxy.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Base;

public interface INetworkService
{
    Task<(bool Success, IPAddress[] Ips)> ResolveDns(string hostname);
    Task<bool> TryConnection(IPAddress address, ushort portNumber);
    Task<bool> TryConnection(IPAddress[] addresses, ushort portNo);
    Task<bool> TryProxyConnection(
        Uri testUri,
        Uri proxyUri,
        CancellationToken cancellationToken
    );
}
