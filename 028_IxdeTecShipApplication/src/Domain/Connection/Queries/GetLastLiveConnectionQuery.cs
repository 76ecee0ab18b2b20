/*
 * Finds the newest DV_CONNECTION row with service code 8. It then attaches that connection's
 * transmissions for protocol ids 3 and 4. Handle runs the connection query first, and
 * GetLastTransmission runs only when that query finds a row.
 */
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetLastLiveConnectionQuery : IRequest<LiveConnectionDto>
{
}

public class GetLastLiveConnectionHandler : BaseHandler,
    IRequestHandler<GetLastLiveConnectionQuery, LiveConnectionDto>
{
    public GetLastLiveConnectionHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<LiveConnectionDto> Handle(GetLastLiveConnectionQuery query, CancellationToken cancellationToken)
    {

        // The highest id is chosen among service-8 rows only. Newer rows with other service codes
        // are ignored.
        var connectionSql = @"SELECT
                    con.CON_CONNECTIONID Id,
                    con.CON_STATUS Status,
                    con.CON_STARTTIME StartTime,
                    con.CON_ENDTIME EndTime
                 FROM (
                    SELECT MAX(CON_CONNECTIONID) lastconnectionid
                    FROM DV_CONNECTION
                    WHERE CON_SERVICE = 8) c
                 JOIN DV_CONNECTION con on c.LASTCONNECTIONID = con.CON_CONNECTIONID";

        var liveConnection = await _dbConnection.QueryFirstOrDefaultAsync<LiveConnectionDto>(connectionSql);

        if (liveConnection is null)
        {
            // When no service-8 connection exists, this returns null without running the
            // transmission queries.
            return liveConnection;
        }
        // The two lookups run one after another on the same connection. Either property stays null
        // when no transmission exists for that protocol.
        liveConnection.UploadTransmission = await GetLastTransmission(liveConnection.Id, 3);
        liveConnection.DownloadTransmission = await GetLastTransmission(liveConnection.Id, 4);

        return liveConnection;
    }

    private async Task<LiveTransmissionDto> GetLastTransmission(long connectionId, long protocolId)
    {
        var transmissionSql = @"SELECT
                    tra.TRA_TRANSMISSIONID Id,
                    tra.TRA_STATUS Status,
                    tra.TRA_STARTTIME StartTime,
                    tra.TRA_ENDTIME EndTime
                 FROM DV_TRANSMISSION tra
                 WHERE tra.CON_CONNECTIONID = :ConnectionId AND tra.TRA_PROTOCOLID = :ProtocolId";
        // The query has no ORDER BY. When several transmissions match, this returns the first row
        // the database happens to give.
        return await _dbConnection.QueryFirstOrDefaultAsync<LiveTransmissionDto>(transmissionSql, new
        {
            ConnectionId = connectionId,
            ProtocolId = protocolId
        });
    }
}
