/*
 * Defines a MediatR request that carries a route id and a priority action, and is answered with an
 * ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Text.Json.Serialization;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;

public class ChangeRoutePriorityCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public ChangePriorityAction Action { get; set; }
}
