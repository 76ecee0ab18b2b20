/*
 * Fetches a client secret by client id, with cancellation and a per-call deadline.
 */
namespace IxdeTec.Transmission.Client.Services.ShipInternal.ClientSecretService;

public interface IClientSecretService
{
    Task<string> GetClientSecretAsync(string clientId, CancellationToken cancellationToken, TimeSpan callDeadline);
}
