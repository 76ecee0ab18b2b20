/*
 * One past connection with its method, dates, status and byte counts. DurationSec is stored
 * alongside the dates rather than computed from them, so nothing here keeps the two consistent.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class ConnectionHistoryDto
{
    public long Id { get; set; } 
    public string Method { get; set; } = null!;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int DurationSec { get; set; }
    public bool Success { get; set; }
    public ConnectionStatus Status { get; set; }
    public int InboundBytes { get; set; }
    public int OutboundBytes { get; set; }
}
