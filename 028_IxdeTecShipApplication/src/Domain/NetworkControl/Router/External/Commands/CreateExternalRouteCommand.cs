using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.External.Commands;

/// <summary>
/// Returns the new route's id together with the outcome.
/// </summary>
public class CreateExternalRouteCommand : IRequest<(long Id, ErrorResult Result)>
{
    public CreateExternalRouteDto ExternalRoute { get; set; }
}
