/*
 * Carries only an end date; this request has no start date.
 */
namespace IxdeTec.Ship.Application.Dtos.Hire;
public class CreateHireMeRequest
{
    public DateTime ToDate { get; set; }
}
