/*
 * Exposes read-only HTTP GET endpoints for ship data, each turning the request into a MediatR
 * query. Two actions hand their query to the base class's SendQuery helper. The basic-info action
 * instead sends the full ship query straight through the shared mediator and trims the result.
 * Every action passes the request's cancellation token along, so an aborted call can stop the
 * query.
 */
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Ship.Queries;
using IxdeTec.Ship.Application.Dtos.Ship;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers;

[ApiController]
public class ShipController : BaseController
{
    #region Constructors
    public ShipController(IMediator mediator, ILogger<BaseController> logger)
            : base(mediator, logger)
    { }
    #endregion

    #region Methods
    /// <summary>
    /// Gets the current ship info.
    /// </summary>
    /// <param name="cancellationToken"></param>
    [HttpGet]
    public Task<ActionResult<ShipDto>> GetShipInfo(CancellationToken cancellationToken)
    {
        return this.SendQuery(new GetShipInfoQuery(), cancellationToken);
    }

    /// <summary>
    /// Gets ship name.
    /// </summary>
    /// <param name="cancellationToken"></param>
    [HttpGet("Name")]
    public Task<ActionResult<string>> GetShipName(CancellationToken cancellationToken)
    {
        return this.SendQuery(new GetShipNameQuery(), cancellationToken);
    }

    /// <summary>
    /// Gets ship basic info
    /// </summary>
    /// <param name="cancellationToken"></param>
    [HttpGet("BasicInfo")]
    public async Task<ActionResult<ShipBasicInfoDto>> GetShipBasicInfo(CancellationToken cancellationToken)
    {
        // Reuses the full ship-info query rather than a narrower one, and awaits the result here
        // so its fields can be copied.
        var ship = await _mediator.Send(new GetShipInfoQuery(), cancellationToken);

        // Only Id, Name and ImoNumber are carried over into the smaller DTO, which is returned as
        // a 200 OK response.
        return Ok(new ShipBasicInfoDto
        {
            Id = ship.Id,
            Name = ship.Name,
            ImoNumber = ship.ImoNumber
        });
    }
    #endregion
}
