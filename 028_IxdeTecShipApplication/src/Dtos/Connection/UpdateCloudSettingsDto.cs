/*
 * Write shape of the cloud scheduling settings, mirroring GetCloudSettingsDto without inheritance.
 * Nullable ints allow a setting to stay unset, and Schedule starts null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class UpdateCloudSettingsDto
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
