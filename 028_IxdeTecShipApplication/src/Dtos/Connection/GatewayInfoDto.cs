/*
 * Adds an id to the hostname, port and TLS settings inherited from EditConnectionDto.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class GatewayInfoDto :EditConnectionDto
{
    public long Id { get; set; }
}
