/*
 * Parameterless request whose handler answers the instant-mode status as InstantModeStatusDto.
 */
using IxdeTec.Ship.Application.Dtos.ManualConnect;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.ManualConnect.Queries;

public class GetInstantModeStatusQuery : IRequest<InstantModeStatusDto>
{
}
