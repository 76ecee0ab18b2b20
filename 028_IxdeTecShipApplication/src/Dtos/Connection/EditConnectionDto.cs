/*
 * Holds the hostname, port and TLS switch a caller sends to change the connection target.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class EditConnectionDto 
{
    public bool TlsEnabled { get; set; }
    public string Hostname { get; set; } = null!;
    public int Port { get; set; }
}
