namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;

public class FailoverConfigurationDto
{
    /// <summary>
    /// Determines if "Active" flag may be changed for the gateway
    /// It can be changed if gateway is not overridden
    /// </summary>
    public bool AllowOverride { get; set; }

    /// <summary>
    /// Auto-test and initial online state both default to true when not supplied.
    /// </summary>
    public bool AllowAutoTest { get; set; } = true;
    public bool InitAsOnline { get; set; } = true;
}
