/*
 * Start, end and current time of one quota period.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class PeriodDetailsDto
{
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime CurrentTime { get; set; }
}
