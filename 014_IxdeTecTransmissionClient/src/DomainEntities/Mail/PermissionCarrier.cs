/*
 * Mutable record carrying account and carrier ids, a ShipUser flag, three size values, and a
 * to-ship counterpart for each.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.Mail;

public record PermissionCarrier()
{
    public ulong AccountId { get; set; }
    public bool ShipUser { get; set; }
    public ulong CarrierId { get; set; }
    public int LowSize { get; set; }
    public int NormalSize { get; set; }
    public int HighSize { get; set; }
    public int LowSizeToShip { get; set; }

    public int NormalSizeToShip { get; set; }

    public int HighSizeToShip { get; set; }
}
