/*
 * Declares a parameterless MediatR request whose result is a sequence of UserDto.
 */
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using DbConnection = System.Data.Common.DbConnection;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetUsersQuery : IRequest<IEnumerable<UserDto>>
    {
    }
}
