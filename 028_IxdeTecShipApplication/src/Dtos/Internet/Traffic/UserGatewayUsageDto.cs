/*
 * Per-gateway usage entry for one user, with a nullable gateway id, name, status and three long
 * byte totals.
 */
using IxdeTec.Ship.Application.Dtos.Shared;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class UserGatewayUsageDto
    {
        /// <summary>
        /// Nullable, unlike GatewayUsageDto.GatewayId, so an entry can exist without a gateway id.
        /// </summary>
        public long? GatewayId { get; set; }
        public string GatewayName { get; set; }
        public RowStatus GatewayStatus { get; set; }
        public long BytesThisMonth { get; set; } = 0;
        public long BytesThisWeek { get; set; } = 0;
        public long BytesToday { get; set; } = 0;
    }
}
