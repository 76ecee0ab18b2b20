/*
 * Serves antivirus availability and download, both driven by the same GetAntivirusQuery sent
 * directly through _mediator rather than through the SendQuery helper.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Antivirus.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Antivirus;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers
{
	[Authorize]
	[ApiController]
	public class AntivirusController : BaseController
	{
		public AntivirusController(IMediator mediator, 
			ILogger<BaseController> logger) : base(mediator, logger)
		{
		}

		[HttpGet("Exists")]
		public async Task<ActionResult<AntivirusDto>> AntivirusExists(CancellationToken cancellationToken)
		{
			AntivirusDto antivirusDto = await _mediator.Send(new GetAntivirusQuery(), cancellationToken);
			// Only the AntivirusExists flag is returned to the client, not the DTO itself.
			return Ok(antivirusDto.AntivirusExists);
		}

		[HttpGet(":Download")]
		public async Task<IActionResult> DownloadAntivirus(CancellationToken cancellationToken)
		{
			AntivirusDto antivirusDto = await _mediator.Send(new GetAntivirusQuery(), cancellationToken);

			// Checked before PhysicalFile so that a missing antivirus gives 404 instead of an
			// attempt to open AntivirusLocation; otherwise the file is sent as octet-stream with
			// AntivirusName as the download name.
			if (!antivirusDto.AntivirusExists)
			{
				return NotFound();
			}

			return PhysicalFile(antivirusDto.AntivirusLocation, "application/octet-stream", antivirusDto.AntivirusName);
		}
	}
}
