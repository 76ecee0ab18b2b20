/*
 * Extension that accepts null or empty strings; otherwise it needs exactly three dots and a string
 * IPAddress.TryParse accepts.
 */
using System.Net;

namespace IxdeTec.Ship.API.Extensions;

public static class StringExtensions
{
    public static bool IsValidIp4Address(this string str)
    {
        if (string.IsNullOrEmpty(str))
            return true;
        return str.Count(c => c == '.') == 3 && IPAddress.TryParse(str, out _);
    }
}
