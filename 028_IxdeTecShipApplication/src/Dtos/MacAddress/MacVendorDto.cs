/*
 * Pairs a MAC address string with a vendor name, both declared non-nullable.
 */
namespace IxdeTec.Ship.Application.Dtos.MacAddress;

public record MacVendorDto
{
    public string MacAddress { get; init; } = null!;
    public string VendorName { get; init; } = null!;
}
