/*
 * Builds the exception message from the numeric status, for example "Transient HTTP status 503",
 * and keeps the response for callers.
 */
namespace IxdeTec.Transmission.Client.Extensions;

public partial class TransientHttpErrorRetryHandler
{
    private sealed partial class TransientHttpResponseException
    {
        public TransientHttpResponseException(HttpResponseMessage response)
            : base($"Transient HTTP status {(int)response.StatusCode}", null, response.StatusCode)
        {
            Response = response;
        }
    }
}
