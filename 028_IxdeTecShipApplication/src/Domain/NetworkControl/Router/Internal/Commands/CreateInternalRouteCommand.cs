using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Internal.Commands;

/// <summary>
/// Returns the new route's id together with the outcome.
/// </summary>
public class CreateInternalRouteCommand : IRequest<(long Id, ErrorResult Result)>
{
    public CreateInternalRouteDto InternalRoute { get; set; }
}
