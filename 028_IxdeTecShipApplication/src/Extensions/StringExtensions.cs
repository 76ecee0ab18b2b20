/*
 * String helpers for rewriting a path while a debugger is attached and for turning an empty string
 * into null.
 */
using System.Diagnostics;

namespace IxdeTec.Ship.Application.Extensions;
public static class StringExtensions
{
    public static string AdjustToNetworkDrivePath(this string str)
    {
        // Without an attached debugger the input is returned unchanged, and no prefix replacement
        // happens.
        if(!Debugger.IsAttached)
        {
            return str;
        }

        return str.Replace(@"C:\Garrato\IxdeTec", "Z:");
    }

    public static string? NullIfEmpty(this string str)
    {
        // Only the exact empty string becomes null; a whitespace-only string is returned as it is.
        if (str != string.Empty)
        {
            return str;
        }
        return null;
    }
}
