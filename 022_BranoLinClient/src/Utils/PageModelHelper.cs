/*
 * Pulls the client_id query value out of a return URL, or returns null when the URL is null or
 * empty or has no such parameter.
 */
using System.Web;

namespace BranoLin.Client.Utils;

public static class PageModelHelper
{
    public static string? GetClientIdFromReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl))
        {
            return null;
        }

        var queryIndex = returnUrl.IndexOf('?');
        // Parses the text after the first '?', or the whole string when there is none. For
        // example, "/connect/authorize?client_id=abc&x=1" gives "abc".
        var queryParams = HttpUtility.ParseQueryString(queryIndex >= 0 ? returnUrl[(queryIndex + 1)..] : returnUrl);

        return queryParams.Get("client_id");
    }
}
