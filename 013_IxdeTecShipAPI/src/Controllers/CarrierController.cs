/*
 * Exposes carrier and connection endpoints: carrier, modem and host listings, lookup of the
 * carrier serving a destination IPv4 address, and editing of a carrier's vessel configuration.
 * Each action builds a MediatR request, and most go through the base helpers SendQuery or
 * SendCommand. GetCurrentCarrierId awaits _mediator directly so it can unpack the tuple reply.
 * Actions without CanRead or CanWrite, namely Available, CurrentCarrierId, CurrentCarrier and
 * ListIpCarriers, rely only on the class-level Authorize.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Carrier.Commands;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MediatR;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers
{
	[Authorize]
	[ApiController]
	public class CarrierController : BaseController
	{
		public CarrierController(IMediator mediator,
			ILogger<BaseController> logger) : base(mediator, logger)
		{
		}

		[HttpGet]
		[CanRead(Permission.ConnectionManagement, Permission.RoutingManagement)]
		public Task<ActionResult<IEnumerable<CarrierDto>>> ListCarriers([FromQuery] CarrierFilter filter, CancellationToken cancellationToken)
		{
			// The filter is bound from the query string fields and passed to the query unchanged.
			return SendQuery(new ListCarriersQuery() 
				{ CarrierFilter = filter }, cancellationToken);
		}

		[HttpGet("Available")]
		public Task<ActionResult<IEnumerable<BaseCarrierDto>>> ListAvailableCarriers(CancellationToken cancellationToken)
		{
			return SendQuery(new GetAvailableCarriersQuery(), cancellationToken);
		}

		[HttpGet("CurrentCarrierId")]
		public async Task<ActionResult<(long, ErrorResult)>> GetCurrentCarrierId([FromQuery, IsValidIpV4Address] string destinationIp, CancellationToken cancellationToken)
		{

			(CarrierDto carrier, ErrorResult error) = await _mediator.Send(new GetCurrentCarrierQuery()
			{ DestinationIp = destinationIp}, cancellationToken);

			// Any non-null ErrorResult becomes a bare 404, whatever its content; only on success
			// is the carrier's Id returned, not the whole DTO.
			if (error is not null)
				return NotFound();

			return Ok(carrier.Id);
		}

		[HttpPut("{id}/:Edit")]
		[CanWrite(Permission.ConnectionManagement)]
		[IdExistsInTable("id", typeof(CarrierVesselConfigTable))]
		[Audit("Carrier modified", true)]
		public Task<IActionResult> EditCarrier([FromRoute] long id,[FromBody] UpdateCarrierDto updateCarrierDto,
			CancellationToken cancellationToken)
		{
			// The route id becomes CarrierVesselConfId, the same route value the IdExistsInTable
			// attribute names together with CarrierVesselConfigTable. Each DTO field is copied by
			// hand, so a field added to UpdateCarrierDto reaches the command only once it is
			// copied here.
			return SendCommand(new EditCarrierCommand() {CarrierVesselConfId = id,
				EquipmentIp = updateCarrierDto.EquipmentIp,
				GatewayIp = updateCarrierDto.GatewayIp,
				Hostname = updateCarrierDto.Hostname,
				Port = updateCarrierDto.Port,
				TlsEnabled = updateCarrierDto.TlsEnabled
			}, cancellationToken);
		}

		[HttpGet("CurrentCarrier")]
		public Task<ActionResult<CarrierDto>> GetCurrentCarrier([FromQuery, IsValidIpV4Address] string destinationIp, CancellationToken cancellationToken)
		{
			// Sends the same GetCurrentCarrierQuery as GetCurrentCarrierId but hands it to
			// SendCommand instead of unpacking the tuple.
			return SendCommand(new GetCurrentCarrierQuery()
				{DestinationIp = destinationIp}, cancellationToken);
		}

		[HttpGet("ListIpCarriers")]
		public Task<ActionResult<IEnumerable<ListCarriersDto>>> ListAllIpCarriers(CancellationToken cancellationToken)
		{
			return SendQuery(new ListAllIpCarriersQuery(), cancellationToken);
		}

		[HttpGet("Modem")]
		[CanRead(Permission.ConnectionManagement)]
		public Task<ActionResult<IEnumerable<ModemDto>>> ListModems(CancellationToken cancellationToken)
		{
			return SendQuery(new ListModemsQuery(), cancellationToken);
		}

		[HttpGet("GarratoHost")]
		[CanRead(Permission.ConnectionManagement)]
		public Task<ActionResult<IEnumerable<HostDto>>> ListGarratoHosts(CancellationToken cancellationToken)
		{
			return SendQuery(new ListGarratoHostsQuery(), cancellationToken);
		}
	}
}
