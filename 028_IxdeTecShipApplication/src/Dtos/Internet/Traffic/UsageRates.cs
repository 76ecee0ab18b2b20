/*
 * Groups three double rates at minute, hour and day scale, with no conversion between them.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class UsageRates
    {
        public double PerMinute { get; set; }
        public double PerHour { get; set; }
        public double PerDay { get; set; }
    }
}
