/*
 * Holds three double usage rates, an int remaining free quota and two nullable estimated times.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class PredictedUsageDto
    {
        public double UsageRatePerMinute { get; set; } = 0;
        public double UsageRatePerHour { get; set; } = 0;
        public double UsageRatePerDay { get; set; } = 0;
        public int FreeQuotaRemaining { get; set; } = 0;
        /// <summary>
        /// Left null unless assigned, so consumers must handle the case where no time is set.
        /// </summary>
        public DateTime? EstimatedEmptyTime { get; set; } = null;
        public DateTime? EstimatedEmptyTimeOfFreeQuota { get; set; } = null;
    }
}
