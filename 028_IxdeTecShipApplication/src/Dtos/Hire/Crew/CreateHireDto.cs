namespace IxdeTec.Ship.Application.Dtos.Hire.Crew;
/// <summary>
/// Adds an id to the non-nullable from and to dates inherited from FromToDate.
/// </summary>
public class CreateHireDto : FromToDate
{
    public long Id { get; set; }
}
