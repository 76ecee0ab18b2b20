/*
 * String helpers: a type conversion that reports failure instead of throwing, and a URI joiner.
 */
using System;
using System.Linq;

namespace LanvoTec.Utils;

public static class StringUtils
{
    /// <summary>
    /// Null input or any conversion exception returns false, with result left at default(T). For
    /// example, "12" as int gives 12, and "x" gives false.
    /// </summary>
    public static bool TryParse<T>(string value, out T result)
    {
        result = default(T);
        if (value == null)
        {
            return false;
        }
        try
        {
            result = (T)Convert.ChangeType(value, typeof(T));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string CombineUri(params string[] uris)
    {
        string combinedPath = string.Empty;
        if (uris != null && uris.Count() > 0)
        {
            char[] trimChars = new char[2] { '\\', '/' };
            combinedPath = (uris[0] ?? string.Empty).TrimEnd(trimChars);
            for (int i = 1; i < uris.Count(); i++)
            {
                combinedPath = $"{combinedPath.TrimEnd(trimChars)}/{(uris[i] ?? string.Empty).TrimStart(trimChars)}";
            }
        }
        return combinedPath;
    }
}
