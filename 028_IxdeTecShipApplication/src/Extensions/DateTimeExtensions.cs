/*
 * Normalises a nullable DateTime so that any non-null value comes back marked as UTC.
 */
namespace IxdeTec.Ship.Application.Extensions;

public static class DateTimeExtensions
{
    public static DateTime? AsUtc(this DateTime? time)
    {
        // Local values are converted, while Utc and Unspecified values are only relabelled: an
        // Unspecified 10:00 stays 10:00 and becomes Utc.
        return time?.Kind switch
        {
            DateTimeKind.Local => time.Value.ToUniversalTime(),
            null => null,
            _ => DateTime.SpecifyKind(time!.Value, DateTimeKind.Utc),
        };
    }
}
