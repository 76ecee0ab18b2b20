/*
 * Counts outbound mail rows whose status is 1 or 7, the same status set ListPendingQuery lists.
 * The request has no parameters, and the handler runs one Dapper scalar query on the connection
 * held by BaseHandler.
 */
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries
{
    public class CountPendingQuery : IRequest<int>
    {

    }

    public class CountPendingQueryHandler : BaseHandler, IRequestHandler<CountPendingQuery, int>
    {
        public CountPendingQueryHandler(DbConnection dbConnection) : base(dbConnection){}

        public Task<int> Handle(CountPendingQuery query, CancellationToken cancellationToken)
        {
            var sql = @"SELECT COUNT(*) FROM DV_OUTBOUNDMAIL obm WHERE obm.OBM_STATUS IN (1,7)";
            // COUNT(*) always returns exactly one row, so the result is 0 when no mail matches.
            return _dbConnection.QueryFirstOrDefaultAsync<int>(sql);
        }
    }
}
