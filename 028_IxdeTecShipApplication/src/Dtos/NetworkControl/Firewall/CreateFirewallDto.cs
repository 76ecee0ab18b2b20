namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

/// <summary>
/// On create, RequireLogin is the input and HasComputerRule is derived from it for SQL, the reverse
/// of FirewallDto.
/// </summary>
public class CreateFirewallDto : BaseFirewallDto
{
    /// <summary>
    /// Integer instead of bool because exposed to SQL side.
    /// Will be 1 when rule has enabled SourceComputer
    /// And will be 0 when rule does not have SourceComputer
    /// </summary>
    public int HasComputerRule => RequireLogin ? 0 : 1;

    /// <summary>
    /// Inverted from HasComputerRule
    /// </summary>
    public bool RequireLogin { get; set; }
}
