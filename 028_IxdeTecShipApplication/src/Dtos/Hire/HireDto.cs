/*
 * A hire with its user, name, email and status, on top of the inherited from and to dates.
 */
namespace IxdeTec.Ship.Application.Dtos.Hire;
public class HireDto : FromToDate
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public string Name { get; set; } = null!;
    public string Email { get; set; } = null!;
    public HireStatus Status { get; set; }
}
