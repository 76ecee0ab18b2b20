/*
 * Counts outbound mail rows with status 7 and status 14 and finds the earliest OBM_TIME among the
 * status-7 rows, all in one aggregate query that Dapper maps onto IcmOutboundDto by column alias.
 */
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Icm.Queries;

public record GetIcmOutboundSummaryQuery : IRequest<IcmOutboundDto>;

public class GetIcmOutboundSummaryHandler(
    DbConnection dbConnection
) : BaseHandler(dbConnection), IRequestHandler<GetIcmOutboundSummaryQuery, IcmOutboundDto>
{
    public async Task<IcmOutboundDto> Handle(GetIcmOutboundSummaryQuery query, CancellationToken cancellationToken)
    {
        // NVL turns a null SUM into 0 when no rows match, so Waiting and NeedsApproval read 0,
        // while OldestQueuedAt stays null in that case.
        var sql = @"SELECT
                NVL(SUM(CASE WHEN do.OBM_STATUS = 7 THEN 1 ELSE 0 END), 0) Waiting,
                MIN(CASE WHEN do.OBM_STATUS = 7 THEN do.OBM_TIME END) OldestQueuedAt,
                NVL(SUM(CASE WHEN do.OBM_STATUS = 14 THEN 1 ELSE 0 END), 0) NeedsApproval
              FROM DV_OUTBOUNDMAIL do
              WHERE do.OBM_STATUS IN (7, 14)";

        var result = await _dbConnection.QueryFirstOrDefaultAsync<IcmOutboundDto>(
            new CommandDefinition(
                commandText: sql,
                cancellationToken: cancellationToken
            ));

        // If the query yields no row, a default-constructed DTO is returned in place of null.
        return result ?? new IcmOutboundDto();
    }
}
