/*
 * Fixed telnet connection values: two host addresses, a port and a timeout.
 */
namespace IxdeTec.Ship.Application.Infrastructure;

public class TelnetSettings
{
    public string DevIp { get; } = "192.168.1.157";
    public string LocalIp { get; } = "127.0.0.1";
    public int Port { get; } = 4535;
    /// <summary>
    /// One minute in milliseconds, which is 60000.
    /// </summary>
    public int Timeout { get; } = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
}
