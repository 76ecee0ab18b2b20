/*
 * Reports whether automatic connects are enabled, together with a nullable next connection time
 * that can be absent.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class NextConnectionDto
{
    public bool AutomaticConnectEnabled { get; set; }
    public DateTime? NextConnectionTime { get; set; }
}
