/*
 * Identifies a DNS filter by id with an optional description.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DnsFilterDto
{
    public long Id { get; set; }
    public string? Description { get; set; }
}
