/*
 * Resolves a MAC address to a vendor name through the injected lookup service and wraps both in a
 * MacVendorDto, returned as an already completed task.
 */
using IxdeTec.Ship.Application.Dtos.MacAddress;
using IxdeTec.Ship.Application.Services.MacAddress;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.MacAddress.Queries;

public class GetMacVendorQueryHandler : IRequestHandler<GetMacVendorQuery, MacVendorDto>
{
    private IMacAddressLookupService _ouiLookupService;

    public GetMacVendorQueryHandler(IMacAddressLookupService ouiLookupService)
    {
        _ouiLookupService = ouiLookupService;
    }

    public Task<MacVendorDto> Handle(GetMacVendorQuery request, CancellationToken cancellationToken)
    {
        string? vendor = _ouiLookupService.LookupVendor(request.MacAddress);

        // When the lookup finds no vendor, the task's result is null instead of a DTO, so callers
        // must check for null.
        if (vendor == null)
        {
            return Task.FromResult<MacVendorDto>(null!);
        }

        MacVendorDto result = new MacVendorDto()
        {
            MacAddress = request.MacAddress,
            VendorName = vendor
        };

        return Task.FromResult(result);
    }
}
