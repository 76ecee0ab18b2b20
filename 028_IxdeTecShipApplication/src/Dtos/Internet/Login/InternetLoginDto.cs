/*
 * One internet login session with its user, address, times, status and throttle values. Nullable
 * fields such as LogoutTime and RemainingTimeSec can be absent, while UserEmail starts as an empty
 * string, not null.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Login;

public class InternetLoginDto
{
    public long Id { get; set; }
    public long? UserId { get; set; }
    public string? IpAddress { get; set; }
    public DateTime LogonTime { get; set; }
    public DateTime? LogoutTime { get; set; }
    public int? RemainingTimeSec { get; set; }
    public LoginStatus Status { get; set; }
    public long? CarrierVesselId { get; set; }
    public long? ThrottleBitsPerSec { get; set; }
    public long? UserThrottleBitsPerSec { get; set; }
    public string UserEmail { get; set; } = string.Empty;
}
