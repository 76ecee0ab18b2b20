/*
 * Contract that sets online or offline asynchronously and queries connection state synchronously.
 */
namespace LanvoTec.Client.API.HostedServices.LiveLink;

public interface IConnectionStatusProvider
{
    Task SetOnline();
    Task SetOffline();
    bool IsConnected();
}
