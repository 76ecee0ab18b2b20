namespace IxdeTec.Ship.Application.Dtos.Hire.Crew;
/// <summary>
/// A crew member with nullable FromDate, ToDate, PreFromDate and PreToDate, each of which can be
/// absent independently.
/// </summary>
public class CrewDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime? PreFromDate { get; set; }
    public DateTime? PreToDate { get; set; }
}
