/*
 * Inserts one from-ship file transfer configuration row into DV_THIRDPARTYOUT inside a database
 * transaction and returns the new row's id. Handle opens the transaction and calls
 * CreateFileTransferConfiguration. It commits only when that method reports an id. On a null
 * result it returns a BadRequest failure without committing. The database builds the id from the
 * vessel id and a sequence and hands it back through an output parameter, so the caller never
 * supplies an id.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands
{
    public class CreateFileTransferConfigurationCommand : IRequest<(long, ErrorResult)>
    {
        public CreateFromShipFileTransferConfigurationDto FileTransferConfiguration { get; set; }
    }

    public class CreateFileTransferConfigurationHandler : BaseHandler, IRequestHandler<CreateFileTransferConfigurationCommand, (long, ErrorResult)>
    {
        public CreateFileTransferConfigurationHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<(long, ErrorResult)> Handle(CreateFileTransferConfigurationCommand command, CancellationToken cancellationToken)
        {
            // The transaction is disposed in the finally block on every path, including the early
            // failure return and any exception. Commit is only reached after a successful insert.
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            try
            {
                var result = await CreateFileTransferConfiguration(command.FileTransferConfiguration);

                if (result == null)
                    return ErrorResult.Failure<long>(System.Net.HttpStatusCode.BadRequest, "Could not create filetransfer configuration");

                await transaction.CommitAsync(cancellationToken);
                return ErrorResult.Success(result.Value);
            }
            finally
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns the generated id when exactly one row was inserted, otherwise null; that null is
        /// what makes Handle report failure.
        /// </summary>
        public async Task<long?> CreateFileTransferConfiguration(CreateFromShipFileTransferConfigurationDto fileTransferConfiguration)
        {
            // The id is the vessel id times 1000000000 plus the next sequence value; for vessel 7
            // and sequence value 42 it becomes 7000000042. While the sequence stays below
            // 1000000000, ids of different vessels do not overlap. RETURNING writes the stored id
            // into the Id output parameter.
            var sql = $@"INSERT INTO DV_THIRDPARTYOUT (
                            TPO_THIRDPARTYOUTID,
                            VES_VESSELID,
                            USR_USERID,
                            TPO_APPNAME,
                            TPO_DIRNAME,
                            TPO_BACKUPPATH,
                            TPO_MAILSUBJECT,
                            TPO_MAILRECEIVER,
                            TPO_FILNAMEMASK,
                            TPO_MAILBODY,
                            TPO_USER,
                            TPO_PWD,
                            TPO_ROWSTATUS,
                            TPO_MULTIPLEFILEPERMAIL,
                            TPO_NEEDSAPPROVAL,
                            TPO_MAILPRIORITY,
                            TPO_SCHEDULE)
                        VALUES (
                            (:VesselId * 1000000000) + DV_THIRDPARTYOUT_SEQ.NEXTVAL,
                            :VesselId,
                            :AccountId,
                            :Name,
                            :Path,
                            :BackupPath,
                            :EmailSubject,
                            :EmailReceiver,
                            :FileMask,
                            :EmailBody,
                            :Username,
                            :Password,
                            :Disabled,
                            :MultipleFilesPerEmail,
                            :EmailNeedsApproval,
                            :EmailPriority,
                            :Schedule)
                        RETURNING TPO_THIRDPARTYOUTID INTO :Id";
            var param = new DynamicParameters();
            // The vessel id comes from GetVesselId, not from the DTO, so the caller does not
            // choose the vessel.
            param.Add("VesselId", await GetVesselId());
            param.Add("AccountId", fileTransferConfiguration.AccountId);
            param.Add("Name", fileTransferConfiguration.Name);
            param.Add("Path", fileTransferConfiguration.Path);
            param.Add("BackupPath", fileTransferConfiguration.BackupPath);
            param.Add("EmailSubject", fileTransferConfiguration.EmailSubject);
            param.Add("EmailReceiver", fileTransferConfiguration.EmailReceiver);
            param.Add("FileMask", fileTransferConfiguration.FileMask);
            param.Add("EmailBody", fileTransferConfiguration.EmailBody);
            param.Add("Username", fileTransferConfiguration.Username);
            param.Add("Password", fileTransferConfiguration.Password);
            // The Disabled flag is stored as an integer in TPO_ROWSTATUS, the same column the
            // delete command sets to 2 and the list queries filter on.
            param.Add("Disabled", Convert.ToInt32(fileTransferConfiguration.Disabled));
            param.Add("MultipleFilesPerEmail", NullableBoolToInt(fileTransferConfiguration.MultipleFilesPerEmail));
            param.Add("EmailNeedsApproval", NullableBoolToInt(fileTransferConfiguration.EmailNeedsApproval));
            param.Add("EmailPriority", fileTransferConfiguration.EmailPriority);
            param.Add("Schedule", fileTransferConfiguration.Schedule);
            // Declared as an Int64 output so the RETURNING clause can fill it; it is read back
            // with Get<long> only after the insert.
            param.Add("Id", null, DbType.Int64, ParameterDirection.Output);

            return await _dbConnection.ExecuteAsync(sql, param) == 1 ? param.Get<long>("Id") : null;
        }
    }
}
