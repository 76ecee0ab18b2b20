/*
 * Holds one gateway's id, name and row status plus three long byte totals for the month, week and
 * day.
 */
using IxdeTec.Ship.Application.Dtos.Shared;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class GatewayUsageDto
    {
        public long GatewayId { get; set; }
        public string GatewayName { get; set; }
        public RowStatus Status { get; set; }
        /// <summary>
        /// The explicit zeros match long's default; long lets totals go past int's 2,147,483,647
        /// limit.
        /// </summary>
        public long BytesThisMonth { get; set; } = 0;
        public long BytesThisWeek { get; set; } = 0;
        public long BytesToday { get; set; } = 0;
    }
}
