/*
 * Parses timestamps in any form DateTimeOffset accepts by default, falling back to a compact fixed
 * digit format read as UTC.
 */
using System;
using System.Globalization;

namespace Garrato.BlobStore;

public static class DateTimeOffsetUtilities
{
    /// <summary>
    /// Seventeen digits with no separators: four for the year, two each for month, day, hour,
    /// minute and second, then three for milliseconds.
    /// </summary>
    public const string LegacyDateTimeFormat = "yyyyMMddHHmmssfff";

    public static DateTimeOffset Parse(string possibleDateTime)
    {
        if (DateTimeOffset.TryParse(possibleDateTime, out var result))
        {
            return result;
        }

        // Throws FormatException when neither the general parse nor the compact format matches.
        return DateTimeOffset.ParseExact(possibleDateTime, LegacyDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    }

    public static bool TryParse(string possibleDateTime, out DateTimeOffset result)
    {
        if (DateTimeOffset.TryParse(possibleDateTime, out result))
        {
            return true;
        }

        // Without an offset in the compact form, AssumeUniversal makes the value UTC rather than
        // local time.
        if (DateTimeOffset.TryParseExact(possibleDateTime, LegacyDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
        {
            return true;
        }

        result = default;
        return false;
    }
}
