/*
 * Answers whether a user has a hire whose date range covers the current UTC day, by counting the
 * matching DV_HIRE rows for the query's UserId.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class CheckActiveHireQuery : IRequest<bool>
{
    public long UserId { get; set; }
}

public class CheckActiveHireHandler : BaseHandler, IRequestHandler<CheckActiveHireQuery, bool>
{
    public CheckActiveHireHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public Task<bool> Handle(CheckActiveHireQuery param, CancellationToken cancellationToken)
    {
        // TRUNC keeps only the date part, and BETWEEN includes both ends, so a hire that starts or
        // ends today still counts.
        const string sql = @"SELECT COUNT(*)
                        FROM DV_HIRE dh
                        WHERE TRUNC(get_utc_date()) BETWEEN dh.HIR_FROM AND dh.HIR_TO
                        AND dh.USR_USERID = :UserId";

        // The whole query object is the parameter, so :UserId binds from its UserId property; a
        // count of 0 maps to false.
        return _dbConnection.QueryFirstOrDefaultAsync<bool>(sql, param);
    }
}
