/*
 * Returns file transfer jobs from both directions as one list. To-ship rows come from
 * DV_THIRDPARTYIN and from-ship rows from DV_THIRDPARTYOUT, each tagged with a fixed Direction
 * text.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.Queries
{
    public class GetFileTransferHandler : BaseHandler, IRequestHandler<GetFileTransferJobsQuery, IEnumerable<Dtos.FileTransfer.FileTransferJobDto>>
    {
        public GetFileTransferHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public Task<IEnumerable<Dtos.FileTransfer.FileTransferJobDto>> Handle(GetFileTransferJobsQuery query, CancellationToken cancellationToken)
        {
            // Both halves skip status 2 and above, with null counted as 0. UNION removes duplicate
            // rows, but the Direction text always differs between the halves, so only identical
            // rows within one table merge. An Id may appear twice, once per direction.
            var sql = @"SELECT di.TPI_THIRDPARTYINID Id,
                               di.TPI_APPNAME AppName,
                               'To Ship' Direction,
                               di.TPI_ROWSTATUS Status
                        FROM DV_THIRDPARTYIN di
                        WHERE NVL(di.TPI_ROWSTATUS , 0) < 2
                        UNION
                        SELECT do.TPO_THIRDPARTYOUTID Id,
                               do.TPO_APPNAME AppName,
                               'From Ship' Direction,
                               do.TPO_ROWSTATUS Status
                        FROM DV_THIRDPARTYOUT do
                        WHERE NVL(do.TPO_ROWSTATUS, 0) < 2";
            return _dbConnection.QueryAsync<Dtos.FileTransfer.FileTransferJobDto>(sql);
        }
    }
}
