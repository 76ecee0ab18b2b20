/*
 * Read shape of the cloud scheduling settings. It repeats UpdateCloudSettingsDto member for member
 * without a shared base, so a new setting has to be added to both.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class GetCloudSettingsDto
{
    public ScheduleMethod ScheduleMethod { get; set; }
    public bool AlwaysResume { get; set; }
    public int? NotifyLcrFail { get; set; }
    public int? LcrDelay { get; set; }
    public int? SeaUpdateInterval { get; set; }
    public int? ConnectionInterval { get; set; }
    public bool UsesNewProtocol { get; set; }
    public long? DefaultCarrierVesselId { get; set; }
    public IEnumerable<ScheduleTimeDto> Schedule { get; set; } = null!;
}
