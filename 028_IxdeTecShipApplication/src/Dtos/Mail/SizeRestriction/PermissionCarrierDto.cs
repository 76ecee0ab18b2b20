/*
 * Pairs an account and a carrier with three size limits, a matching trio of ToShip limits and a
 * ShipUser flag.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail.SizeRestriction;

public record PermissionCarrierDto
{
    /// <summary>
    /// Ids here are ulong, unlike the long ids in the login records.
    /// </summary>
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
