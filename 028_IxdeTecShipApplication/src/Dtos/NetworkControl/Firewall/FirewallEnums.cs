namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

/// <summary>Whose rule it is: GetFirewallsQuery gives 'Organisation' or 'Ship'.</summary>
public enum RuleType
{
    Organisation,
    Ship
}

public enum FirewallPriority
{
}

/// <summary>DV_SERVICE.SER_PROTOCOL.</summary>
public enum Protocol
{
}
