/*
 * Looks up the vendor of a MAC address given in the route, for authorized callers, by sending it
 * through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.MacAddress.Queries;
using IxdeTec.Ship.Application.Dtos.MacAddress;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers;

[Authorize]
[ApiController]
public class MacAddressController(IMediator mediator, ILogger<BaseController> logger) 
    : BaseController(mediator, logger)
{
    [HttpGet("{macAddress}/Vendor")]
    public Task<ActionResult<MacVendorDto>> GetVendor([FromRoute] string macAddress,
        CancellationToken cancellationToken)
    {
        // The route string is passed on without parsing or normalising, so any format checks
        // happen in the query handler, if anywhere.
        return SendQueryCheckNull(new GetMacVendorQuery
        {
            MacAddress = macAddress,
        }, cancellationToken);
    }
}
