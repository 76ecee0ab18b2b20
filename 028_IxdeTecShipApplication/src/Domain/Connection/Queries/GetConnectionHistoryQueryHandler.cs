/*
 * Builds one page of connection history: a single SQL statement filters, sorts and pages
 * DV_CONNECTION and totals mail bytes per connection in subqueries, and the handler then adds each
 * entry's duration in memory.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>
/// The connections started between FromDate and ToDate, newest first, a page of MaxSize after
/// Offset; bytes are the compressed sizes of the mails each moved. A connection succeeded when it
/// logged on without a device error.
/// </summary>
public class GetConnectionHistoryQueryHandler : BaseHandler, IRequestHandler<GetConnectionHistoryQuery, IEnumerable<ConnectionHistoryDto>>
{
    public GetConnectionHistoryQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<IEnumerable<ConnectionHistoryDto>> Handle(GetConnectionHistoryQuery query, CancellationToken cancellationToken)
    {
        // Both window bounds are inclusive. The LEFT JOIN keeps connections whose configuration is
        // gone and names them with a single space. Status 1 with a device error of 0 or null
        // counts as success, and a connection without mails totals 0 bytes. The id tie-break keeps
        // pages stable when start times are equal.
        var sql = @"SELECT con.CON_CONNECTIONID Id,
                           NVL(cvc.CVC_DESCRIPTION, ' ') Method,
                           con.CON_STARTTIME StartDate,
                           NVL(con.CON_ENDTIME, con.CON_STARTTIME) EndDate,
                           CASE WHEN con.CON_STATUS = 1 AND NVL(con.CON_DEVICEERROR, 0) = 0 THEN 1 ELSE 0 END Success,
                           NVL(con.CON_STATUS, 0) Status,
                           (SELECT NVL(SUM(IBM_COMPSIZE), 0) FROM DV_INBOUNDMAIL ibm WHERE ibm.CON_CONNECTIONID = con.CON_CONNECTIONID) InboundBytes,
                           (SELECT NVL(SUM(OBM_COMPSIZE), 0) FROM DV_OUTBOUNDMAIL obm WHERE obm.CON_CONNECTIONID = con.CON_CONNECTIONID) OutboundBytes
                    FROM DV_CONNECTION con
                    LEFT JOIN DV_CARRIERVESSELCONF cvc ON cvc.CVC_CARRIERVESSELID = con.CVC_CARRIERVESSELID
                    WHERE con.CON_STARTTIME >= :FromDate AND con.CON_STARTTIME <= :ToDate
                    ORDER BY con.CON_STARTTIME DESC, con.CON_CONNECTIONID DESC
                    OFFSET :Offset ROWS FETCH NEXT :MaxSize ROWS ONLY";

        var history = (await _dbConnection.QueryAsync<ConnectionHistoryDto>(sql,
            new { query.FromDate, query.ToDate, query.Offset, query.MaxSize })).ToList();
        // A missing end time was replaced by the start time in SQL, so an open connection lasts 0
        // seconds; 09:00:00 to 09:02:30 gives 150. The cast drops fractional seconds.
        history.ForEach(h => h.DurationSec = (int)(h.EndDate - h.StartDate).TotalSeconds);

        return history;
    }
}
