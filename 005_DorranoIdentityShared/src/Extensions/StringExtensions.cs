/*
 * Returns true only for absolute URIs with an http or https scheme, so relative paths and ftp
 * addresses fail.
 */
namespace Dorrano.Identity.Shared.Extensions;
public static class StringExtensions
{
    public static bool IsValidUrl(this string str)
    {
        if (!Uri.TryCreate(str, UriKind.Absolute, out Uri? uri))
            return false;

        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }
}
