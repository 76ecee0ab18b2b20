/*
 * Wraps a sequence of UserUsageDto entries with a count and three long byte totals.
 */
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class UserUsageReportDto
    {
        /// <summary>
        /// Set on its own and not computed from Users here, so the two can differ.
        /// </summary>
        public int TotalCount { get; set; }
        public IEnumerable<UserUsageDto>? Users { get; set; }
        public long TotalBytesThisMonth { get; set; }
        public long TotalBytesThisWeek { get; set; }
        public long TotalBytesToday { get; set; }
    }
}
