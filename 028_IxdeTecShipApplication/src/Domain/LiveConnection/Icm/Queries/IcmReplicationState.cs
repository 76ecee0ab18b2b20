/*
 * Reports the state of replication: how many outgoing changes are still unsent and when the oldest
 * of them was made, how many sync files are still unprocessed, and the most recent applied
 * incoming changes. Two queries run one after the other, and the list from the second is attached
 * to a copy of the record from the first.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Icm.Queries;

/// <summary>
/// Dapper fills this record by matching the column aliases ProcessedAt, Source and Change to its
/// constructor parameters.
/// </summary>
public record IcmAppliedChangeDto(DateTime ProcessedAt, string Source, string Change);

public class GetIcmReplicationStateHandler : BaseHandler, IRequestHandler<GetIcmReplicationStateQuery, IcmReplicationStateDto>
{
    public GetIcmReplicationStateHandler(DbConnection dbConnection) : base(dbConnection) { }

    public async Task<IcmReplicationStateDto> Handle(GetIcmReplicationStateQuery query, CancellationToken cancellationToken)
    {
        // SYSDATE minus UTC as a DATE gives the database's offset from UTC in days, and
        // subtracting it moves local times to UTC; at UTC+2 that is 2/24 of a day. ToShoreOldest
        // is null when nothing is waiting, because MIN over no rows returns null.
        const string countsSql = """
            SELECT
                (SELECT COUNT(*) FROM DV_REPLICATIONOUT WHERE REO_SENT = 0) ToShoreWaiting,
                (SELECT MIN(REO_CHANGETIME) - (SYSDATE - CAST(SYS_EXTRACT_UTC(SYSTIMESTAMP) AS DATE)) FROM DV_REPLICATIONOUT WHERE REO_SENT = 0) ToShoreOldest,
                (SELECT COUNT(*) FROM DV_SYNCFILE WHERE SYF_PROCESSED IS NULL OR SYF_PROCESSED <> 1) FromShoreFilesWaiting
              FROM DUAL
            """;
        // Rows are sorted inside the subquery before ROWNUM is applied, so the limit keeps the
        // newest changes, with ties broken by id. Change text is cut to 200 characters.
        const string recentSql = """
            SELECT * FROM (
                SELECT REI_PROCESSEDTIME - (SYSDATE - CAST(SYS_EXTRACT_UTC(SYSTIMESTAMP) AS DATE)) ProcessedAt, TRIM(REI_SOURCE) Source,
                       SUBSTR(REI_CHANGESTRING, 1, 200) Change
                FROM DV_REPLICATIONIN
                WHERE REI_PROCESSEDTIME IS NOT NULL
                ORDER BY REI_PROCESSEDTIME DESC, REI_REPLICATIONINID DESC
              ) WHERE ROWNUM <= :limit
            """;
        var counts = await _dbConnection.QuerySingleAsync<IcmReplicationStateDto>(new CommandDefinition(countsSql, cancellationToken: cancellationToken));
        var recent = await _dbConnection.QueryAsync<IcmAppliedChangeDto>(new CommandDefinition(recentSql, new { limit = query.RecentChanges }, cancellationToken: cancellationToken));
        // `with` copies the counts record and adds the list, so RecentFromShore is empty when no
        // changes have been processed.
        return counts with { RecentFromShore = recent.ToList() };
    }
}
