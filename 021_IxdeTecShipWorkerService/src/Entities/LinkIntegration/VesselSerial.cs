/*
 * Links a vessel id to a serial string, which defaults to empty.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.LinkIntegration;

public class VesselSerial
{
    public long VesselId { get; set; }
    public string Serial { get; set; } = "";
}
