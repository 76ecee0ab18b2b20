/*
 * Describes usage over a date range: the outer type holds the range and a dictionary of per-key
 * entries, each with its own range and an int megabyte total.
 */
using System;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class PeriodUsageDto
    {
        /// <summary>
        /// Null until assigned; each entry carries its own FromDate and ToDate, separate from the
        /// outer pair.
        /// </summary>
        public Dictionary<long, CarrierPeriodUsageDto> CarrierUsage { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class CarrierPeriodUsageDto
    {
        public int MegabyteUsage { get; set; } = 0;
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
