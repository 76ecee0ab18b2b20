/*
 * Looks up an account's user id and company id by email address, ignoring case, and returns null
 * when no account matches.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class GetUserAndCompanyIdByEmailAddressQuery : IRequest<(long UserId, long CompanyId)?>
{
    public string EmailAddress { get; set; }
}

public class GetUserAndCompanyIdByEmailAddressQueryHandler : BaseHandler, IRequestHandler<GetUserAndCompanyIdByEmailAddressQuery, (long UserId, long CompanyId)?>
{
    public GetUserAndCompanyIdByEmailAddressQueryHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<(long UserId, long CompanyId)?> Handle(GetUserAndCompanyIdByEmailAddressQuery request, CancellationToken cancellationToken)
    {
        // The tuple is filled by column position, so USR_USERID must stay first. When several
        // accounts match, the first row wins, and since there is no ORDER BY, which row that is
        // can vary. A null address matches nothing.
        var result = await _dbConnection.QueryAsync<(long UserId, long CompanyId)>(
            @"
            SELECT USR_USERID, COM_COMPANYID
            FROM DV_USER
            WHERE LOWER(USR_EMAIL) = LOWER(:EmailAddress)
            ",
            new { request.EmailAddress });

        // With no row the address is unknown: null, so callers never take user 0 for it.
        return result.Any() ? result.First() : null;
    }
}
