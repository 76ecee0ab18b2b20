/*
 * Holds network control setup: a redirect address with an optional port, a PC name, DNS relay and
 * caching switches, and per-carrier bandwidth priorities.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;

public class SetupDto
{
    public string RedirectAddress { get; set; }
    public string GarratoPcName { get; set; }
    public int? RedirectPort { get; set; }
    public bool DnsRelayEnabled { get; set; }
    public bool DnsCachingEnabled { get; set; }
    public IEnumerable<BandwidthPriorityDto> BandwidthPriorities { get; set; }
}
