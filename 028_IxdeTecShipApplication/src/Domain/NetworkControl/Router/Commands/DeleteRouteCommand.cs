using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;

/// <summary>
/// Request to delete the route with the given id.
/// </summary>
public class DeleteRouteCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}
