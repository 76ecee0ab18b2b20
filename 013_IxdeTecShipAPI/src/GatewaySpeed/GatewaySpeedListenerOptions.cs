namespace IxdeTec.Ship.API.GatewaySpeed;

public class GatewaySpeedListenerOptions
{
    /// <summary>
    /// Defaults to loopback, so only local senders reach the listener unless overridden.
    /// </summary>
    public string BindAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// Interval in minutes between cleanup runs
    /// </summary>
    public int CleanupIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Data retention period in hours
    /// </summary>
    public int DataRetentionPeriodHours { get; set; } = 24 * 7; // 1 week
}
