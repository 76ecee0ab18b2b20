/*
 * Holds HireCount and PreHireCount as two separate ints.
 */
namespace IxdeTec.Ship.Application.Dtos.Hire;
public class HireCountDto
{
    public int HireCount { get; set; }
    public int PreHireCount { get; set; }
}
