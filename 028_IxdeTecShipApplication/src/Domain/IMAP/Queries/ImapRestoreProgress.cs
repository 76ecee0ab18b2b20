/*
 * MediatR request that carries a record id and an optional WebSocket and is answered with a bool.
 */
using System.Net.WebSockets;
using MediatR;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.IMAP.Queries;

public class ImapRestoreProgress : IRequest<bool>
{
    public long Id { get; set; }
    public WebSocket? WebSocket { get; set; }
}
