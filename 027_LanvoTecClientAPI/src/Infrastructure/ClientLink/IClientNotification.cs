/*
 * Contract for asynchronous pushes: a message to one client id, a carrier change with the
 * configured provider ids, and the live link's connected flag.
 */
namespace LanvoTec.Client.API.Infrastructure.ClientLink
{
    public interface IClientNotification
    {
        Task NotifyClient(string clientId, string message);
        Task CarrierChanged(Guid providerId, string providerName, IEnumerable<Guid> configuredProvider);
        Task LiveLinkStatus(bool connected);
    }
}
