/*
 * Adds a list of group ids to a hire; the list is null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.Hire;
public class HireDetailedDto : HireDto
{
    public IEnumerable<long> GroupIds { get; set; } = null!;
}
