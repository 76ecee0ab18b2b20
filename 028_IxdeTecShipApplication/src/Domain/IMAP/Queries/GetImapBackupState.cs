/*
 * Declares a MediatR request that carries a WebSocket and is answered with a running flag and an
 * error.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Net.WebSockets;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class GetImapBackupState : IRequest<(bool running , ErrorResult error)>
{
    public WebSocket Websocket { get; set; }
}
