/*
 * Id and name pair for one cloud proxy server.
 */
namespace IxdeTec.Ship.Application.Dtos.HttpProxy;
public class CloudProxyServerDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
}
