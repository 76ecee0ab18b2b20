/*
 * A base MediatR request carrying a remote command's id and text, answered with an optional result
 * and an ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.RemoteCommand;

public class HandleRemoteCommandBase() : IRequest<(object?, ErrorResult)>
{
    public Guid Id { get; set; }
    public string? Command { get; set; }
}
