/*
 * Contract for obtaining an authentication token string asynchronously.
 */
namespace IxdeTec.Transmission.Client.Services.Auth;

public interface IAuthTokenRetriever
{
    Task<string> RetrieveAsync();
}
