/*
 * Basic connection record. EndTime isn't nullable, so an unset end reads as DateTime.MinValue.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class ConnectionDto
{
    public long Id { get; set; }
    public DateTime StartTime { get; set; }
    public ConnectionStatus Status { get; set; }
    public DateTime EndTime { get; set; }
}
