/*
 * Result of a TCP connection test; ushort keeps Port within 0 to 65535.
 */
namespace LanvoTec.Client.API.Model.Config.API;

public class TcpConnectionResult
{
    public ushort Port { get; set; }
    public string IPAddress { get; set; }
    public bool ConnectionEstablished { get; set; }
}
