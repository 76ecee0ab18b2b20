/*
 * Reads the client base URL from ServiceOptions:LinkClientAddress and throws ArgumentNullException
 * when the key is absent, rather than returning null.
 */
namespace IxdeTec.Transmission.Client.Extensions;

using Microsoft.Extensions.Configuration;

public static class IConfigurationExtensions
{
    public static string GetLinkClientAddress(this IConfiguration configuration)
    {
        var linkUrl = configuration["ServiceOptions:LinkClientAddress"];

        if (linkUrl == null)
            throw new ArgumentNullException("The uri for LanvoTec client is not set.");

        return linkUrl;
    }
}
