/*
 * Parameterless request for the newest connection with its transferred files.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetLastConnectDetailQuery : IRequest<CompleteConnectionDto>
{
}
