/*
 * MediatR request carrying a MAC address string to resolve into a MacVendorDto.
 */
using IxdeTec.Ship.Application.Dtos.MacAddress;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.MacAddress.Queries;

public class GetMacVendorQuery : IRequest<MacVendorDto>
{
    public string MacAddress { get; init; } = string.Empty;
}
