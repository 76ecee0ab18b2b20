using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
	/// <summary>
	/// Checks to see if "Everything is ok at our end" ie. No sat-signal (blocked)
	/// if SAT. No <see cref="CarrierDto.BlockedAtTimestamp"/> if Ku
	/// </summary>
	public class IsEverythingOkQuery : IRequest<ErrorResult>
	{
		/// <summary>
		/// Short-hand current user object from JWT claims principal
		/// </summary>
		public UserDto User { get; set; }
		/// <summary>
		/// Shorthand current carrier object from JWT claims principal
		/// </summary>
		public CarrierDto CurrentCarrier { get; set; }
	}
}

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
	/// <summary>
	/// Everything is ok when a carrier currently serves the Internet (the ship's route through
	/// Network Control); otherwise the carrier lookup's error is answered.
	/// </summary>
	public class IsEverythingOkHandler(IMediator mediator) : IRequestHandler<IsEverythingOkQuery, ErrorResult>
	{
		public async Task<ErrorResult> Handle(IsEverythingOkQuery query, CancellationToken cancellationToken)
		{
			var carrier = query.CurrentCarrier;
			if (carrier == null)
			{
				(carrier, var error) = await mediator.Send(new Domain.Carrier.Queries.GetCurrentCarrierQuery(), cancellationToken);
				if (error != null)
					return error;
			}

			return carrier == null
				? ErrorResult.Failure(System.Net.HttpStatusCode.ServiceUnavailable, "No carrier serves the Internet")
				: ErrorResult.Success();
		}
	}
}
