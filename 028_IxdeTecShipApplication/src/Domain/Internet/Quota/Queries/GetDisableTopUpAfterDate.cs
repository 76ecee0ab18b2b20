/*
 * Decides whether a user may buy a top-up. It reads the user's disable-after date and hire status
 * from the database and applies InternetQuotaHandler.IsTopUpAllowed to them. It returns the
 * decision together with the date so the caller can show it.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

public class GetDisableTopUpAfterDate : IRequest<IsTopUpAllowedDto>
{
    public long UserId { get; set; }
}

public class GetDisableTopUpAfterDateHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetDisableTopUpAfterDate, IsTopUpAllowedDto>
{
    public async Task<IsTopUpAllowedDto> Handle(GetDisableTopUpAfterDate query, CancellationToken cancellationToken)
    {
        DateTime? disableAfterDate = await GetDisableTopUpAfterDate(query.UserId);

        bool isTopUpAllowed = InternetQuotaHandler.IsTopUpAllowed(await IsHired(query.UserId), disableAfterDate);
        
        return new IsTopUpAllowedDto { IsTopUpAllowed = isTopUpAllowed, DisabledDate = disableAfterDate};
    }

    private Task<bool> IsHired(long userId)
    {
        string sql = @"SELECT IS_USER_ONHIRE(:userId) FROM DUAL";
        // If no row is found this yields false, which the rule treats as not on hire.
        return _dbConnection.QueryFirstOrDefaultAsync<bool>(sql, new { userId = userId });
    }
    
    private Task<DateTime?> GetDisableTopUpAfterDate(long userId)
    {
        string sql = @"SELECT USR_DISABLE_TOP_UP_AFTER FROM DV_USER WHERE USR_USERID = :userId";
        
        // An unknown user or an empty column yields null, which puts no date limit on top-ups.
        return _dbConnection.QueryFirstOrDefaultAsync<DateTime?>(sql, new { userId = userId });
    }
    
}
