/*
 * Extension methods that give outgoing HTTP calls consistent structured log entries: a debug entry
 * before the call, and an error entry with the exception when it fails.
 */
namespace LanvoTec.Client.API.Infrastructure.Utils;

internal static class HttpLogHelpers
{
    public static void CallingEndpoint(this ILogger logger, HttpVerb verb, string service, string url)
    {
        logger.LogDebug(
            "Calling ({Verb}) {Url} on {Service}.", verb, url, service);
    }

    public static void HttpRequestFailed(this ILogger logger, HttpVerb verb, string service, string url,
        Exception exception)
    {
        // The URL is logged here under the property name Endpoint, while CallingEndpoint logs it
        // as Url.
        logger.LogError(
            exception,
            "Call ({Verb}) to {Endpoint} on {Service} failed with error: {Error}",
            verb,
            url,
            service,
            exception.Message
        );
    }
}
