/*
 * Gives one carrier's bandwidth limits in kbps for low, normal and high priority traffic.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;

public class BandwidthPriorityDto
{
    public long CarrierId { get; set; }
    public string CarrierName { get; set; }
    public long LowPriorityKbps { get; set; }
    public long NormalPriorityKbps { get; set; }
    public long HighPriorityKbps { get; set; }
}
