/*
 * Parameterless MediatR request whose response is a NextConnectionDto.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetNextConnectQuery : IRequest<NextConnectionDto>
{
}
