/*
 * Loads the newest connection, then two file lists for it, inbound and outbound mails, each read
 * in its own query keyed by the connection id found first.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>
/// The last connection (highest id, as GetLastConnectQuery) with the mails it moved each way as
/// files: a finished connection moved each mail whole.
/// </summary>
public class GetLastConnectDetailQueryHandler : BaseHandler, IRequestHandler<GetLastConnectDetailQuery, CompleteConnectionDto>
{
    public GetLastConnectDetailQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<CompleteConnectionDto> Handle(GetLastConnectDetailQuery query, CancellationToken cancellationToken)
    {
        // The MAX subquery picks the highest id, not the latest start time; an empty table makes
        // it null, and the outer query then returns no row.
        var connection = await _dbConnection.QueryFirstOrDefaultAsync<CompleteConnectionDto>(
            @"SELECT con.CON_CONNECTIONID Id, con.CON_STATUS Status, con.CON_STARTTIME StartTime, con.CON_ENDTIME EndTime
                FROM DV_CONNECTION con
                WHERE con.CON_CONNECTIONID = (SELECT MAX(CON_CONNECTIONID) FROM DV_CONNECTION)");
        if (connection is null)
        {
            return null;
        }

        // Inbound files are named by subject; total and transferred bytes are both the compressed
        // size, and the complete and storage-full fields are fixed constants.
        connection.IncomingFiles = await _dbConnection.QueryAsync<FileDto>(
            @"SELECT IBM_SUBJECT FileName, NVL(IBM_COMPSIZE, 0) TotalSize, NVL(IBM_COMPSIZE, 0) BytesTransferred,
                     NVL(IBM_STATUS, 0) TransferStatus, 1 TransferComplete, 0 StorageFull
                FROM DV_INBOUNDMAIL WHERE CON_CONNECTIONID = :Id ORDER BY IBM_INBOUNDMAILID", new { connection.Id });
        // Outbound files use the file name and fall back to the subject when the file name is
        // null.
        connection.OutboundFiles = await _dbConnection.QueryAsync<FileDto>(
            @"SELECT NVL(OBM_FILENAME, OBM_SUBJECT) FileName, NVL(OBM_COMPSIZE, 0) TotalSize, NVL(OBM_COMPSIZE, 0) BytesTransferred,
                     NVL(OBM_STATUS, 0) TransferStatus, 1 TransferComplete, 0 StorageFull
                FROM DV_OUTBOUNDMAIL WHERE CON_CONNECTIONID = :Id ORDER BY OBM_OUTBOUNDMAILID", new { connection.Id });

        return connection;
    }
}
