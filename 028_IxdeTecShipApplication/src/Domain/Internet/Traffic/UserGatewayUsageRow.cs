/*
 * Holds one user's byte counts on one gateway for month, week and day, plus the gateway's name and
 * status.
 */
using IxdeTec.Ship.Application.Dtos.Shared;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic;

public class UserGatewayUsageRow
{
    public long? UserId { get; set; }
    public long? GatewayId { get; set; }
    public string? GatewayName { get; set; }
    public RowStatus GatewayStatus { get; set; }
    public long BytesThisMonth { get; set; }
    public long BytesThisWeek { get; set; }
    public long BytesToday { get; set; }
}
