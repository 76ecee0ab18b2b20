/*
 * Links a long id to a MegabyteUsageInfo that holds four double figures for month, week, day and
 * hour.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class MegabyteUsageDto
    {
        public long CarrierId { get; set; }
        /// <summary>
        /// Starts null unless set, so readers must check it before reading Month, Week, Day or
        /// Hour.
        /// </summary>
        public MegabyteUsageInfo UsageInfo { get; set; }
    }

    public class MegabyteUsageInfo
    {
        public double Month { get; set; } = 0;
        public double Week { get; set; } = 0;
        public double Day { get; set; } = 0;
        public double Hour { get; set; } = 0;
    }
}
