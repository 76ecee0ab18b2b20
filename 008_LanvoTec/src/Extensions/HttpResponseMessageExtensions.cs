using System.Net;

namespace LanvoTec.Extensions;

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// A 4xx answer throws ArgumentException and any other failure HttpRequestException, both
    /// with the response body as message.
    /// </summary>
    public static async Task CheckForHttpErrors(this HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync();
        var message = $"{(int)response.StatusCode} ({response.ReasonPhrase}) from {response.RequestMessage?.RequestUri}: {body}";
        if (response.StatusCode >= HttpStatusCode.BadRequest && response.StatusCode < HttpStatusCode.InternalServerError)
            throw new ArgumentException(message);

#if NETFRAMEWORK
        throw new HttpRequestException(message);
#else
        throw new HttpRequestException(message, null, response.StatusCode);
#endif
    }
}
