/*
 * Defines the from-ship edit command and its handler, which overwrites one DV_THIRDPARTYOUT row
 * with the values of a CreateFromShipFileTransferConfigurationDto. Handle opens a transaction and
 * runs the update through EditFileTransferConfiguration. It commits when exactly one row changed
 * and returns BadRequest otherwise. The row's id and vessel id are left as they are.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands
{
    /// <summary>
    /// Id selects the row to update; FileTransferConfiguration carries the new values, in the same
    /// DTO type the create command uses.
    /// </summary>
    public class EditFileTransferConfigurationCommand : IRequest<ErrorResult>
    {
        public long Id { get; set; }
        public CreateFromShipFileTransferConfigurationDto FileTransferConfiguration { get; set; }
    }

    public class EditFileTransferConfigurationHandler : BaseHandler, IRequestHandler<EditFileTransferConfigurationCommand, ErrorResult>
    {
        public EditFileTransferConfigurationHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<ErrorResult> Handle(EditFileTransferConfigurationCommand command, CancellationToken cancellationToken)
        {
            // Disposed in finally on both the success and failure path; an unknown id returns
            // before commit.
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

        public async Task<bool> EditFileTransferConfiguration(long id, CreateFromShipFileTransferConfigurationDto fileTransferConfiguration)
        {
            // Every listed column is overwritten, so a null in the DTO clears the stored value.
            // TPO_ROWSTATUS is set from Disabled and the WHERE clause does not check status, so
            // editing a row marked deleted with 2 replaces that status with the converted Disabled
            // value.
            var sql = $@"UPDATE DV_THIRDPARTYOUT
                        SET USR_USERID = :AccountId,
                            TPO_APPNAME = :Name,
                            TPO_DIRNAME = :Path,
                            TPO_BACKUPPATH = :BackupPath,
                            TPO_MAILSUBJECT = :EmailSubject,
                            TPO_MAILRECEIVER = :EmailReceiver,
                            TPO_FILNAMEMASK = :FileMask,
                            TPO_MAILBODY = :EmailBody,
                            TPO_USER = :Username,
                            TPO_PWD = :Password,
                            TPO_ROWSTATUS = :Disabled,
                            TPO_MULTIPLEFILEPERMAIL = :MultipleFilesPerEmail,
                            TPO_NEEDSAPPROVAL = :EmailNeedsApproval,
                            TPO_MAILPRIORITY = :EmailPriority,
                            TPO_SCHEDULE = :Schedule
                        WHERE TPO_THIRDPARTYOUTID = :id";
            // Dapper binds each :name to the anonymous object's member of the same name. Members
            // taken from the DTO keep its property names, so renaming a DTO property breaks the
            // binding unless the SQL changes too.
            var param = new
            {
                id,
                fileTransferConfiguration.AccountId,
                fileTransferConfiguration.Name,
                fileTransferConfiguration.Path,
                fileTransferConfiguration.BackupPath,
                fileTransferConfiguration.EmailSubject,
                fileTransferConfiguration.EmailReceiver,
                fileTransferConfiguration.FileMask,
                fileTransferConfiguration.EmailBody,
                fileTransferConfiguration.Username,
                fileTransferConfiguration.Password,
                Disabled = Convert.ToInt32(fileTransferConfiguration.Disabled),
                MultipleFilesPerEmail = NullableBoolToInt(fileTransferConfiguration.MultipleFilesPerEmail),
                EmailNeedsApproval = NullableBoolToInt(fileTransferConfiguration.EmailNeedsApproval),
                fileTransferConfiguration.EmailPriority,
                fileTransferConfiguration.Schedule,
            };

            // Zero rows, for an id that does not exist, gives false and makes Handle report
            // failure.
            return await _dbConnection.ExecuteAsync(sql, param) == 1;
        }
    }
}
