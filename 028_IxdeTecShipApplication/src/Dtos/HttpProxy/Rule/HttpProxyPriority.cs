namespace IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;

/// <summary>
/// The bandwidth class of a rule's traffic (WSR_PRIORITY), one of the carrier's three Web4Sea
/// bandwidths (BandwidthPriorityDto: low, normal, high).
/// </summary>
public enum HttpProxyPriority
{
    Low = 1,
    Normal = 2,
    High = 3
}
