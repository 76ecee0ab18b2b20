namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

/// <summary>
/// Stored rule, with names resolved and the type and order computed for display.
/// </summary>
public class FirewallDto : BaseFirewallDto
{
    public long Id { get; set; }

    public string? CarrierName { get; set; }

    /// <summary>
    /// Integer instead of bool because exposed to SQL side.
    /// Will be 1 when rule has enabled SourceComputer
    /// And will be 0 when rule does not have SourceComputer
    /// </summary>
    public int HasComputerRule { get; set; }

    /// <summary>
    /// Inverted from HasComputerRule
    /// </summary>
    public bool RequireLogin => HasComputerRule != 1;

    public string? AccountGroupName { get; set; }

    public string? ServiceName { get; set; }

    /// <summary>
    /// Type of rule, calculated by its priority
    /// </summary>
    public RuleType RuleType { get; set; }

    /// <summary>
    /// Order in which rule gets resolved, from 1 to infinity
    /// </summary>
    public int RuleOrder { get; set; }
}
