/*
 * Summarises files with status 0 in one direction over a window of days, giving their count,
 * latest vessel time and total size. FromShip reads dv_thirdpartyoutfile, and every other
 * direction reads dv_thirdpartyinfile with the same window rule.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.Queries
{
    public class GetFileTransferQueryHandler : BaseHandler, IRequestHandler<GetFileTransferQuery, FileTransferDto>
    {
        public GetFileTransferQueryHandler(DbConnection dbConnection) : base(dbConnection)
        {

        }

        public Task<FileTransferDto> Handle(GetFileTransferQuery query, CancellationToken cancellationToken)
        {
            if (query.FileTransferDirection == FileTransferDirection.FromShip)
            {
                // The window starts at midnight of the get_utc_date day minus (FileTransferDays -
                // 1) and excludes that exact instant. A value of 1 keeps times after that day's
                // midnight, 7 keeps that day and the six before, and 0 starts at the following
                // midnight. HAVING makes the aggregate yield no row instead of a zero count.
                var sql = @"SELECT count(*) as NumberOfMessages,
                 MAX(tof.tof_vesseltime) as Time,
                 SUM(tof.tof_filesize) TotalSize
                 FROM dv_thirdpartyoutfile tof
                 WHERE tof.tof_status = 0
                 and tof.tof_vesseltime > TRUNC(get_utc_date()) - (:FileTransferDays- 1)
                 HAVING count(*) > 0";
                // All rows in the window are aggregated into one row with the latest vessel time. The
                // result is null when no file is in the window.
                return _dbConnection.QueryFirstOrDefaultAsync<FileTransferDto>(sql, new { query.FileTransferDays });
            }
            else
            {
                var sql = @"SELECT count(*) as NumberOfMessages,
                 MAX(tif.tif_vesseltime) as Time,
                 SUM(tif.tif_filesize) TotalSize
                 FROM dv_thirdpartyinfile tif
                 WHERE tif.tif_status = 0
                 and tif.tif_vesseltime > TRUNC(get_utc_date()) - (:FileTransferDays - 1)
                 HAVING count(*) > 0";
                return _dbConnection.QueryFirstOrDefaultAsync<FileTransferDto>(sql, new { query.FileTransferDays });
            }
        }
    }
}
