using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class GetUserAndCompanyIdByEmailAddressQuery : IRequest<(long userId, long companyId)?>
{
    public string EmailAddress { get; set; }
}

public class GetUserAndCompanyIdByEmailAddressQueryHandler : BaseHandler, IRequestHandler<GetUserAndCompanyIdByEmailAddressQuery, (long userId, long companyId)?>
{
    public GetUserAndCompanyIdByEmailAddressQueryHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<(long userId, long companyId)?> Handle(GetUserAndCompanyIdByEmailAddressQuery request, CancellationToken cancellationToken)
    {
        // Matching is case-insensitive on both sides, and the first row is taken if several
        // accounts share an address.
        var result = await _dbConnection.QueryFirstOrDefaultAsync<(long UserId, long CompanyId)>(
            @"
            SELECT USR_USERID, COM_COMPANYID
            FROM DV_USER
            WHERE LOWER(USR_EMAIL) = LOWER(:EmailAddress)
            ",
            new { request.EmailAddress });

        // With no row the default tuple (0, 0) is returned, not null, so callers see a zero user
        // id when the address is unknown.
        return result;
    }
}
