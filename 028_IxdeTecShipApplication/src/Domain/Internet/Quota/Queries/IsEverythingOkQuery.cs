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
