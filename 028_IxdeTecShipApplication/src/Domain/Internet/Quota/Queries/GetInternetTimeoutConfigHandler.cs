/*
 * Reports whether a user has to choose timeout options. It calls the inherited
 * GetUserAllowedToSetTimeout lookup, and only a value of exactly 1 gives a successful result
 * carrying true.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
    public class GetInternetTimeoutConfigHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetInternetTimeoutConfigQuery, (bool, ErrorResult)>
    {
        public async Task<(bool, ErrorResult)> Handle(GetInternetTimeoutConfigQuery query, CancellationToken cancellationToken)
        {
            var needsToSelectTimeoutOptions = await GetUserAllowedToSetTimeout(query.UserId);
            return ErrorResult.Success(1 == needsToSelectTimeoutOptions);
        }
    }
}
