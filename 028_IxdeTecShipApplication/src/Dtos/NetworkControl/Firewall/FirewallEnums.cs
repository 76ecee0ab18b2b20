namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

/// <summary>Whose rule it is: GetFirewallsQuery gives 'Organisation' or 'Ship'.</summary>
public enum RuleType
{
    Organisation,
    Ship
}

/// <summary>DV_ONLINEACCESSRIGHT.OLA_PRIORITY: rules are resolved by priority, 1 first.</summary>
public enum FirewallPriority
{
    High = 1,
    Normal = 2,
    Low = 3
}

/// <summary>DV_SERVICE.SER_PROTOCOL.</summary>
public enum Protocol
{
}
