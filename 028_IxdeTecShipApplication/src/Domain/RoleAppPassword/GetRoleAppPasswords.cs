/*
 * Lists the undeleted app passwords of one target account, with the creator's email and name. The
 * expiry shown is the end of the creator's hire period that covers today.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos.RoleAppPassword;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.RoleAppPassword;

public record GetRoleAppPasswords(long TargetAccountId) : IRequest<IEnumerable<RoleAppPasswordDto>>;

public class GetRoleAppPasswordsHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetRoleAppPasswords, IEnumerable<RoleAppPasswordDto>>
{
    public async Task<IEnumerable<RoleAppPasswordDto>> Handle(GetRoleAppPasswords request, CancellationToken cancellationToken)
    {
        // The inner join to DV_HIRE drops passwords whose creator has no hire covering the current
        // UTC date, and overlapping hires repeat a row. The TO_CHAR and to_date round trip cuts
        // UtcNow to midnight, so the comparison is by day. The left join keeps rows whose creator
        // user is missing, with a null email and name.
        const string query = @"SELECT 
    RAP_ROLEAPPPASSWORDID AS Id,
    USR_USERID_CREATOR AS CreatorAccountId,
    usr.USR_EMAIL AS CreatorAccountEmail,
    usr.USR_NAME AS CreatorAccountName,
    USR_USERID_TARGET AS TargetAccountId,
    RAP_CREATED_AT AS CreatedAt,
    RAP_LASTUPDATED_AT AS LastUpdatedAt,
    RAP_LASTUSED AS LastUsed,
    dh.HIR_TO AS Expires
FROM DV_ROLEAPPPASSWORD rap
LEFT JOIN DV_USER usr ON rap.USR_USERID_CREATOR = usr.USR_USERID 
JOIN DV_HIRE dh ON rap.USR_USERID_CREATOR = dh.USR_USERID
    AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= HIR_FROM 
    AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= HIR_TO
WHERE USR_USERID_TARGET = :TargetAccountId AND RAP_DELETED_AT IS NULL ";
        return await _dbConnection.QueryAsync<RoleAppPasswordDto>(query, new { request.TargetAccountId, UtcNow = DateTime.UtcNow } );
    }
}
