/*
 * Fields for creating an HTTP proxy rule: optional carrier, group and server ids, match fields,
 * rank, priority and a list of destinations.
 */
namespace IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
public class CreateHttpProxyRuleDto
{
    public long? CarrierId { get; set; }
    public long? HttpProxyId { get; set; }
    public long? AccountGroupId { get; set; }
    public long? CloudProxyServerId { get; set; }
    public string? Description { get; set; }
    public string? SourceComputer { get; set; }
    public string? MimeType { get; set; }
    public int Rank { get; set; }
    public HttpProxyPriority Priority { get; set; }
    public bool NoCloudProxy { get; set; }
    public bool IsCompanyRule { get; set; }
    /// <summary>
    /// Is true only when no server id is given and NoCloudProxy is false. For example, null with
    /// false gives true, 5 with false gives false, and null with true gives false. It is computed
    /// on each read and has no setter.
    /// </summary>
    public bool CloudProxyIsInheritedFromShip => !CloudProxyServerId.HasValue && !NoCloudProxy;
    public IEnumerable<HttpProxyRuleDestinationDto> Destinations { get; set; } = null!;
}
