/*
 * Resolves a login name to an account id by matching it, ignoring case, against user emails and
 * aliases. UNION merges the two lookups and drops a duplicate id when both match the same account.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public record GetAccountFromEmailAddress(string Username) : IRequest<long?>;

    public class GetAccountFromEmailAddressHandler : BaseHandler, IRequestHandler<GetAccountFromEmailAddress, long?>
    {
        public GetAccountFromEmailAddressHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<long?> Handle(GetAccountFromEmailAddress request, CancellationToken cancellationToken)
        {
            var sql = @"
            SELECT usr.USR_USERID UserId
            FROM DV_USER usr
            WHERE lower(usr.USR_EMAIL) = lower(:Username)
            UNION
            SELECT al.USR_USERID UserId
            FROM DV_ALIAS al
            WHERE lower(al.ALS_ALIAS) = lower(:Username)";

            // The request record is the parameter object, so its Username binds :Username. The
            // result is null when nothing matches; otherwise it is the first row returned.
            return await _dbConnection.QueryFirstOrDefaultAsync<long?>(sql, request);
        }
    }
}
