/*
 * Groups dated megabyte figures into arrays, one array per long key in a dictionary.
 */
using System;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class DailyUsageDto
    {
        /// <summary>
        /// Each key maps to an array of CarrierDailyUsageDto entries; the dictionary itself is null
        /// until assigned.
        /// </summary>
        public Dictionary<long, CarrierDailyUsageDto[]> CarrierUsage { get; set; }
    }

    public class CarrierDailyUsageDto
    {
        public DateTime Date { get; set; }
        public int MegabyteUsage { get; set; }
    }
}
