/*
 * Per-group cloud proxy choice; a null server id means no server is set for the group in this
 * object.
 */
namespace IxdeTec.Ship.Application.Dtos.HttpProxy;
public class HttpProxyGroupSettingDto
{
    public long GroupId { get; set; }
    public string? GroupName { get; set; }
    public long? CloudProxyServerId { get; set; }
}
