/*
 * Answers the internet timeout query by passing the user id to GetTimeout, inherited from
 * LoginHandler. It wraps the returned value as a success, and this handler builds no failure
 * result of its own.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Internet.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

public class GetInternetTimeoutQuery : IRequest<(int, ErrorResult)>
{
    public long UserId { get; set; }
}

public class GetInternetTimeoutHandler(DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<GetInternetTimeoutQuery, (int, ErrorResult)>
{
    public async Task<(int, ErrorResult)> Handle(GetInternetTimeoutQuery query, CancellationToken cancellationToken)
    {
        var timeout = await GetTimeout(query.UserId);

        return (ErrorResult.Success(timeout)!);
    }
}
