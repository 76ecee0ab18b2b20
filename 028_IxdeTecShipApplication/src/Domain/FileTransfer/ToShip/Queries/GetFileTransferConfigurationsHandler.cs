/*
 * Lists every to-ship file transfer configuration that is not marked deleted, across all vessels,
 * as DTOs that Dapper fills from the column aliases. Each row is joined to its vessel so it can be
 * flagged as that vessel's antivirus application.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Queries;

public class GetFileTransferConfigurationsQuery : IRequest<IEnumerable<ToShipFileTransferConfigurationDto>> {}

public class GetFileTransferConfigurationsHandler : BaseHandler, IRequestHandler<GetFileTransferConfigurationsQuery, IEnumerable<ToShipFileTransferConfigurationDto>>
{
    public GetFileTransferConfigurationsHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<ToShipFileTransferConfigurationDto>> Handle(GetFileTransferConfigurationsQuery query, CancellationToken cancellationToken)
    {
        // The aliases match the DTO property names, which is how Dapper binds the columns.
        // Disabled is the raw row status, so live rows carry 0 or 1. NVL counts a null status as
        // 0, and status 2 rows written by the delete handler never appear. IsAntivirusApplication
        // is 1 only when the row's id equals the vessel's TPI_AVTHIRDPARTYINID. The inner join
        // drops configurations whose vessel id has no DV_VESSEL row.
        const string sql = @"SELECT tpi.TPI_THIRDPARTYINID Id,
                               ves.VES_VESSELID ShipId,
                               tpi.USR_USERID AccountId,
                               tpi.USR_USERIDWARN NotificationAccountId,
                               tpi.TPI_APPNAME Name,
                               tpi.TPI_DIRNAME ""Path"",
                               tpi.TPI_BACKUPDIR BackupPath,
                               tpi.TPI_MAILSUBJECT EmailSubject,
                               tpi.TPI_MAILSENDER EmailSender,
                               tpi.TPI_USER Username,
                               tpi.TPI_PWD Password,
                               tpi.TPI_ROWSTATUS Disabled,
                               tpi.TPI_REGEXSUBJ RegexSubject,
                               tpi.TPI_REGEXSENDER RegexSender,
                               tpi.TPI_EXECUTEABLE RunExecutables,
                               tpi.TPI_OVERWRITE OverwriteExisting,
                               tpi.TPI_NOTIFYSENDER Notify,
                               tpi.TPI_EMAILWARN NotificationEmail,
                               tpi.TPI_BACKUPSEPARATE SeparateBackup,
                               DECODE(tpi.TPI_THIRDPARTYINID, ves.TPI_AVTHIRDPARTYINID, 1, 0) IsAntivirusApplication
                        FROM DV_THIRDPARTYIN tpi
                        JOIN DV_VESSEL ves ON tpi.VES_VESSELID = ves.VES_VESSELID
                        WHERE NVL(tpi.TPI_ROWSTATUS, 0) < 2";

        // The query task is returned directly without awaiting.
        return _dbConnection.QueryAsync<ToShipFileTransferConfigurationDto>(sql);
    }
}
