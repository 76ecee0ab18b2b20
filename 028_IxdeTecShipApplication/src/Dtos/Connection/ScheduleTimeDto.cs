/*
 * One scheduled time entry, identified by its Id.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class ScheduleTimeDto
{
    public long Id { get; set; }
    public DateTime Time { get; set; }
}
