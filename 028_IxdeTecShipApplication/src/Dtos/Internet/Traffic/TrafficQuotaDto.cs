/*
 * Associates a long id with a balance and two used amounts, all doubles that start at zero.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class TrafficQuotaDto
    {
        public long CarrierId { get; set; }
        public double UserBalance { get; set; } = 0;
        public double FreeQuotaUsed { get; set; } = 0;
        public double PurchasedUsed { get; set; } = 0;
    }
}
