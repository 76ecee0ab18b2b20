/*
 * Works out whether an account may log in directly by comparing the UBAC flag of the user's
 * company with that of the user's vessel, returning the answer as a bool.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class CanDirectLoginToStationaryAccountQuery : IRequest<bool>
{
    public long AccountId { get; set; }
}

public class CanDirectLoginToStationaryAccountQueryHandler : BaseHandler, IRequestHandler<CanDirectLoginToStationaryAccountQuery, bool>
{
    public CanDirectLoginToStationaryAccountQueryHandler(DbConnection dbConnection)
        : base(dbConnection)
    {
    }

    /// <summary>
    /// Both joins are LEFT JOINs, so a user with no company or vessel row gets null flags; every
    /// WHEN test then fails and the ELSE yields 1. For example, company 1 with vessel 2 gives 0,
    /// and company 0 with vessel 0 gives 1.
    /// </summary>
    public async Task<bool> Handle(CanDirectLoginToStationaryAccountQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT
                    CASE 
                        WHEN com.COM_UBACENABLED = 1 AND
                             ves.VES_UBACENABLED <> 0  
                        THEN 0
                        WHEN com.COM_UBACENABLED = 0 AND
                             ves.VES_UBACENABLED = 1
                        THEN 0
                        ELSE 1
                    END AS DirectLoginAllowed
                  FROM DV_USER usr
                  LEFT JOIN DV_COMPANY com ON com.COM_COMPANYID = usr.COM_COMPANYID
                  LEFT JOIN DV_VESSEL ves ON ves.VES_VESSELID = usr.VES_VESSELID 
                  WHERE usr.USR_USERID = :AccountId";

        // If no user matches AccountId, QueryFirstOrDefaultAsync returns default(bool), which is
        // false.
        return await _dbConnection.QueryFirstOrDefaultAsync<bool>(sql, new { AccountId = query.AccountId });
    }
}
