/*
 * HTTP proxy settings: content filter and cloud server ids, redirect target, cache size, object
 * size limits and per-group overrides. The ids and redirect fields are nullable so they can stay
 * unset, while GroupSettings starts null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.HttpProxy;
public class HttpProxyDto
{
    public long? ContentFilterId { get; set; }
    public long? CloudProxyServerId { get; set; }
    public bool HttpProxyEnabled { get; set; }
    public string? RedirectIpAddress { get; set; }
    public ContentFilterPolicy ContentFilterPolicy { get; set; }
    public int? RedirectPort { get; set; }
    public int CacheSizeMb { get; set; }
    public long MinObjectSize { get; set; }
    public long MaxObjectSize { get; set; }
    public IEnumerable<HttpProxyGroupSettingDto> GroupSettings { get; set; } = null!;
}
