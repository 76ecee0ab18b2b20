using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Common;

public static class SortFirewallRules
{
    /// <summary>
    /// Orders rules the way they are resolved: by priority (1 first), then by id; RuleOrder
    /// numbers them from 1.
    /// </summary>
    public static IEnumerable<FirewallDto> OrderFirewallRules(IEnumerable<FirewallDto> firewalls)
    {
        var ordered = firewalls.OrderBy(f => f.Priority).ThenBy(f => f.Id).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].RuleOrder = i + 1;
        }

        return ordered;
    }
}
