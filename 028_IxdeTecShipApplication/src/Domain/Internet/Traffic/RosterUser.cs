/*
 * Plain data holder for one user: id, name, optional email, row status and an on-hire flag.
 */
using IxdeTec.Ship.Application.Dtos.Shared;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic;

public class RosterUser
{
    public long UserId { get; set; }
    public string Name { get; set; }
    public string? Email { get; set; }
    public RowStatus UserStatus { get; set; }
    public bool IsOnHire { get; set; }
}
