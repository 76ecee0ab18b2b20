/*
 * Base date range. Nothing here checks that FromDate comes before ToDate.
 */
namespace IxdeTec.Ship.Application.Dtos.Hire;
public class FromToDate
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}
