/*
 * Inserts one to-ship file transfer configuration row for the current vessel and returns its
 * generated key. Handle opens a transaction on the shared connection and calls
 * CreateFileTransferConfiguration. It commits only when that method returns a key; on a null
 * result it returns a BadRequest failure, and the transaction is disposed by the await using
 * without a commit. CreateFileTransferConfiguration maps the DTO onto Oracle bind parameters,
 * turns booleans into integer flags and reads the new key back through an output parameter.
 */
using Dapper;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands;

public class CreateFileTransferConfigurationCommand : IRequest<(long, ErrorResult)>
{
    public CreateToShipFileTransferConfigurationDto FileTransferConfiguration { get; set; }
}

public class CreateFileTransferConfigurationHandler : BaseHandler, IRequestHandler<CreateFileTransferConfigurationCommand, (long, ErrorResult)>
{

    public CreateFileTransferConfigurationHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<(long, ErrorResult)> Handle(CreateFileTransferConfigurationCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        var result = await CreateFileTransferConfiguration(command.FileTransferConfiguration);
        if (result == null)
        {
            return ErrorResult.Failure<long>(System.Net.HttpStatusCode.BadRequest, "Could not create filetransfer configuration");
        }
        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success<long>(result.Value);
    }

    public async Task<long?> CreateFileTransferConfiguration(CreateToShipFileTransferConfigurationDto fileTransferConfiguration)
    {
        // The key puts the vessel id above a sequence value: vessel 7 with sequence value 42 gives
        // 7 * 1000000000 + 42 = 7000000042. Keys from different vessels stay apart only while the
        // sequence stays below one billion. RETURNING passes the computed key to the :Id output
        // parameter.
        const string sql = @"INSERT INTO DV_THIRDPARTYIN (
                            TPI_THIRDPARTYINID,
                            VES_VESSELID,
                            USR_USERID,
                            USR_USERIDWARN,
                            TPI_APPNAME,
                            TPI_DIRNAME,
                            TPI_BACKUPDIR,
                            TPI_MAILSUBJECT,
                            TPI_MAILSENDER,
                            TPI_USER,
                            TPI_PWD,
                            TPI_EMAILWARN,
                            TPI_ROWSTATUS,
                            TPI_REGEXSUBJ,
                            TPI_REGEXSENDER,
                            TPI_EXECUTEABLE,
                            TPI_OVERWRITE,
                            TPI_NOTIFYSENDER,
                            TPI_BACKUPSEPARATE)
                        VALUES (
                            (:VesselId * 1000000000) + DV_THIRDPARTYIN_SEQ.NEXTVAL,
                            :VesselId,
                            :AccountId,
                            :NotificationAccountId,
                            :Name,
                            :Path,
                            :BackupPath,
                            :EmailSubject,
                            :EmailSender,
                            :Username,
                            :Password,
                            :NotificationEmail,
                            :Disabled,
                            :RegexSubject,
                            :RegexSender,
                            :RunExecutables,
                            :OverwriteExisting,
                            :Notify,
                            :SeparateBackup)
                        RETURNING TPI_THIRDPARTYINID INTO :Id";
        
        var param = new DynamicParameters();
        // GetVesselId comes from the base handler. Its value fills both VES_VESSELID and the key
        // prefix, so it is fetched once and bound to a single parameter.
        param.Add("VesselId", await GetVesselId());
        param.Add("AccountId", fileTransferConfiguration.AccountId);
        param.Add("NotificationAccountId", fileTransferConfiguration.NotificationAccountId);
        param.Add("Name", fileTransferConfiguration.Name);
        param.Add("Path", fileTransferConfiguration.Path);
        param.Add("BackupPath", fileTransferConfiguration.BackupPath);
        param.Add("EmailSubject", fileTransferConfiguration.EmailSubject);
        param.Add("EmailSender", fileTransferConfiguration.EmailSender);
        param.Add("Username", fileTransferConfiguration.Username);
        param.Add("Password", fileTransferConfiguration.Password);
        param.Add("NotificationEmail", fileTransferConfiguration.NotificationEmail);
        // Disabled is stored in TPI_ROWSTATUS, with true as 1 and false as 0. The list query keeps
        // any status below 2, so a disabled row is still listed; status 2 marks a deleted row.
        param.Add("Disabled", Convert.ToInt32(fileTransferConfiguration.Disabled));
        // Unlike Disabled, these six flags go through NullableBoolToInt rather than
        // Convert.ToInt32.
        param.Add("RegexSubject", NullableBoolToInt(fileTransferConfiguration.RegexSubject));
        param.Add("RegexSender", NullableBoolToInt(fileTransferConfiguration.RegexSender));
        param.Add("RunExecutables", NullableBoolToInt(fileTransferConfiguration.RunExecutables));
        param.Add("OverwriteExisting", NullableBoolToInt(fileTransferConfiguration.OverwriteExisting));
        param.Add("Notify", NullableBoolToInt(fileTransferConfiguration.Notify));
        param.Add("SeparateBackup", NullableBoolToInt(fileTransferConfiguration.SeparateBackup));
        // This is an Int64 output slot for the RETURNING value, so Get<long> can read it only
        // after ExecuteAsync has run.
        param.Add("Id", dbType: System.Data.DbType.Int64, direction: System.Data.ParameterDirection.Output);


        // A successful INSERT ... VALUES affects exactly one row. Any other count yields null, so
        // Handle reports BadRequest and skips the commit.
        if (await _dbConnection.ExecuteAsync(sql, param) != 1)
        {
            return null;
        }

        return param.Get<long>("Id");
    }
}
