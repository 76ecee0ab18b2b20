/*
 * Host endpoint made of an id, an IP address, a port and a TLS flag.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public class HostDto
{
    public long Id { get; set; }
    public string? Ip { get; set; }
    public int Port { get; set; }
    public bool TLS { get; set; }
}
