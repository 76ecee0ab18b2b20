/*
 * Parses a string as a Guid, throwing ArgumentException with the raw value and parameter name on
 * failure.
 */
using System;

namespace Garrato.BlobStore;

public static class ArgumentExtensions
{
    public static Guid GetGuid(this string value, string name)
    {
        if (!Guid.TryParse(value, out var guid))
        {
            throw new ArgumentException(value, name);
        }

        return guid;
    }
}
