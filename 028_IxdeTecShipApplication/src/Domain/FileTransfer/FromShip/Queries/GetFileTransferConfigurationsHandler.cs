/*
 * Lists the from-ship file transfer configurations not marked deleted, mapping each row to
 * FromShipFileTransferConfigurationDto by column alias. The task from Dapper is returned directly,
 * and no vessel filter is applied.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Queries
{
    public class GetFileTransferConfigurationsHandler : BaseHandler, IRequestHandler<GetFileTransferConfigurationsQuery, IEnumerable<FromShipFileTransferConfigurationDto>>
    {
        public GetFileTransferConfigurationsHandler(DbConnection dbConnection) : base(dbConnection)
        {

        }

        public Task<IEnumerable<FromShipFileTransferConfigurationDto>> Handle(GetFileTransferConfigurationsQuery query, CancellationToken cancellationToken)
        {
            // Aliases must match DTO property names for Dapper to map them; Disabled receives the
            // raw TPO_ROWSTATUS number. The inner join drops configurations whose vessel id has no
            // DV_VESSEL row. The left join to DV_USER keeps rows without a user, though no user
            // column is selected. NVL makes a null status count as 0, so such rows are listed,
            // while status 2 and above are left out.
            var sql = @"SELECT tpo.TPO_THIRDPARTYOUTID Id,
                               ves.VES_VESSELID ShipId,
                               tpo.USR_USERID AccountId,
                               tpo.TPO_APPNAME Name,
                               tpo.TPO_DIRNAME ""Path"",
                               tpo.TPO_BACKUPPATH BackupPath,
                               tpo.TPO_MAILSUBJECT EmailSubject,
                               tpo.TPO_MAILRECEIVER EmailReceiver,
                               tpo.TPO_FILNAMEMASK FileMask,
                               tpo.TPO_MAILBODY EmailBody,
                               tpo.TPO_USER Username,
                               tpo.TPO_PWD Password,
                               tpo.TPO_ROWSTATUS Disabled,
                               tpo.TPO_MULTIPLEFILEPERMAIL MultipleFilesPerEmail,
                               tpo.TPO_NEEDSAPPROVAL EmailNeedsApproval,
                               tpo.TPO_MAILPRIORITY EmailPriority,
                               tpo.TPO_SCHEDULE Schedule
                        FROM DV_THIRDPARTYOUT tpo
                        JOIN DV_VESSEL ves ON tpo.VES_VESSELID = ves.VES_VESSELID
                        LEFT OUTER JOIN DV_USER usr ON tpo.USR_USERID = usr.USR_USERID
                        WHERE NVL(tpo.TPO_ROWSTATUS, 0) < 2";
            return _dbConnection.QueryAsync<FromShipFileTransferConfigurationDto>(sql);
        }
    }
}
