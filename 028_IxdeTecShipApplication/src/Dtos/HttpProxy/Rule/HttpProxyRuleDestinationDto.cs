/*
 * One destination string. Its Id is nullable, so a destination can exist without one.
 */
namespace IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
public class HttpProxyRuleDestinationDto
{
    public long? Id { get; set; }
    public string Destination { get; set; } = null!;
}
