namespace IxdeTec.Ship.Application.Dtos.Hire;
/// <summary>
/// Adds a HireType to the hire fields.
/// </summary>
public class NextHireDto : HireDto
{
    public HireType HireType { get; set; }
}
