/*
 * Overwrites one to-ship file transfer configuration row in DV_THIRDPARTYIN with the values of a
 * CreateToShipFileTransferConfigurationDto. Handle opens a transaction and runs the update. It
 * commits when exactly one row changed and otherwise returns a BadRequest failure. The transaction
 * is disposed in finally on every path. The row's id is the only value taken from outside the DTO.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands
{
    public class EditFileTransferConfigurationHandler : BaseHandler, IRequestHandler<EditFileTransferConfigurationCommand, ErrorResult>
    {
        public EditFileTransferConfigurationHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<ErrorResult> Handle(EditFileTransferConfigurationCommand command, CancellationToken cancellationToken)
        {
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            try
            {
                if (!await EditFileTransferConfiguration(command.Id, command.FileTransferConfiguration))
                    return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not edit filetransfer configuration");

                await transaction.CommitAsync(cancellationToken);
                return ErrorResult.Success();
            }
            finally
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns true only when the update touched exactly one row; an id with no row gives
        /// false.
        /// </summary>
        public async Task<bool> EditFileTransferConfiguration(long id, CreateToShipFileTransferConfigurationDto fileTransferConfiguration)
        {
            // Every column is overwritten, so DTO nulls clear stored values. TPI_ROWSTATUS takes
            // the Disabled value and the WHERE clause has no status check, so an edit also
            // replaces any status the row already had, including 2, which hides it from the job
            // list. The row id is not changed.
            var sql = $@"UPDATE DV_THIRDPARTYIN
                        SET USR_USERID = :AccountId,
                            USR_USERIDWARN = :NotificationAccountId,
                            TPI_APPNAME = :Name,
                            TPI_DIRNAME = :Path,
                            TPI_BACKUPDIR = :BackupPath,
                            TPI_MAILSUBJECT = :EmailSubject,
                            TPI_MAILSENDER = :EmailSender,
                            TPI_USER = :Username,
                            TPI_PWD = :Password,
                            TPI_EMAILWARN = :NotificationEmail,
                            TPI_ROWSTATUS = :Disabled,
                            TPI_REGEXSUBJ = :RegexSubject,
                            TPI_REGEXSENDER = :RegexSender,
                            TPI_EXECUTEABLE = :RunExecutables,
                            TPI_OVERWRITE = :OverwriteExisting,
                            TPI_NOTIFYSENDER = :Notify,
                            TPI_BACKUPSEPARATE = :SeparateBackup
                        WHERE TPI_THIRDPARTYINID = :id";
            // Member names must match the :names in the SQL because Dapper binds by name. The
            // renamed members, such as RegexSubject and SeparateBackup, hold the DTO flags after
            // NullableBoolToInt, while Disabled goes through Convert.ToInt32 instead.
            var param = new
            {
                id,
                fileTransferConfiguration.AccountId,
                fileTransferConfiguration.NotificationAccountId,
                fileTransferConfiguration.Name,
                fileTransferConfiguration.Path,
                fileTransferConfiguration.BackupPath,
                fileTransferConfiguration.EmailSubject,
                fileTransferConfiguration.EmailSender,
                fileTransferConfiguration.Username,
                fileTransferConfiguration.Password,
                fileTransferConfiguration.NotificationEmail,
                Disabled = Convert.ToInt32(fileTransferConfiguration.Disabled),
                RegexSubject = NullableBoolToInt(fileTransferConfiguration.RegexSubject),
                RegexSender = NullableBoolToInt(fileTransferConfiguration.RegexSender),
                RunExecutables = NullableBoolToInt(fileTransferConfiguration.RunExecutables),
                OverwriteExisting = NullableBoolToInt(fileTransferConfiguration.OverwriteExisting),
                Notify = NullableBoolToInt(fileTransferConfiguration.Notify),
                SeparateBackup = NullableBoolToInt(fileTransferConfiguration.SeparateBackup),
            };

            return await _dbConnection.ExecuteAsync(sql, param) == 1;
        }
    }
}
