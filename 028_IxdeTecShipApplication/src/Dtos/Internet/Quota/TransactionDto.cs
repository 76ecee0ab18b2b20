/*
 * One quota transaction with its type, value, price, bytes used and time. Type and TypeDetail are
 * free strings, and CarrierId and SoldBy are nullable ids.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class TransactionDto
{
    public long Id { get; set; }
    public long? CarrierId { get; set; }
    public long? SoldBy { get; set; }
    public string Type { get; set; } = null!;
    public string TypeDetail { get; set; } = null!;
    public double TopUpValue { get; set; }
    public double Price { get; set; }
    public double BytesUsed { get; set; }
    public DateTime Timestamp { get; set; }
}
