/*
 * Stores a copy of an email file under a writable file storage host and records it in
 * DV_FILESTORAGE. The host comes from GetFileStorageHost, and the target folder is built from the
 * current UTC time down to the minute. The message is parsed with MimeKit so that four Garrato-*
 * headers can be stripped before it is written. It returns the new row id, the written file's full
 * path and whether this call created the file; if the insert fails, a file this call created is
 * deleted before the exception is rethrown.
 */
using IxdeTec.Ship.Worker.Service.Entities.FileStorage;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using MimeKit;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.FileStorage;

public record InsertIntoFileStorage(string FilePath) : IRequest<(long fileStorageId, string fullFilePath, bool fileCreated)>;

public class InsertIntoFileStorageHandler(IMediator _mediator, DbConnection _dbConnection, ILogger<InsertIntoFileStorage> _logger) : IRequestHandler<InsertIntoFileStorage, (long fileStorageId, string fullFilePath, bool fileCreated)>
{
    public async Task<(long fileStorageId, string fullFilePath, bool fileCreated)> Handle(InsertIntoFileStorage request, CancellationToken cancellationToken)
    {
        var fileStorageHost = await _mediator.Send(new GetFileStorageHost(), cancellationToken);

        var utcNow = DateTime.UtcNow;
        var filename = Path.GetFileName(request.FilePath);

        // Folder parts are plain ToString values without zero padding, so month 3 and minute 7
        // give folders named 3 and 7, not 03 and 07.
        string[] subFolders = [
            utcNow.Year.ToString(),
            utcNow.Month.ToString(),
            utcNow.Day.ToString(),
            utcNow.Hour.ToString(),
            utcNow.Minute.ToString(),
        ];

        var partialPath = Path.Combine(subFolders);
        var directoryPath = Path.Combine(fileStorageHost.Path, partialPath);
        Directory.CreateDirectory(directoryPath);

        var fullFilePath = Path.Combine(directoryPath, filename);

        var fileCreated = false;
        // If a file with the same name already exists in this minute's folder, it is reused
        // unchanged and fileCreated stays false, so the rollback below leaves it in place.
        if (!System.IO.File.Exists(fullFilePath))
        {
            var message = await MimeMessage.LoadAsync(request.FilePath, cancellationToken);

            message.Headers.RemoveAll("Garrato-From");
            message.Headers.RemoveAll("Garrato-Recipients");
            message.Headers.RemoveAll("Garrato-MessageID");
            message.Headers.RemoveAll("Garrato-Vesselname");

            try
            {
                await message.WriteToAsync(fullFilePath, cancellationToken);
            }
            catch
            {
                Utils.TryDeleteFile(fullFilePath, _logger);

                throw;
            }

            fileCreated = true;
        }

        var fileInfo = new FileInfo(fullFilePath);

        try
        {
            const string storeInfrastructureFileInFileStorage =
                """
                INSERT INTO DV_FILESTORAGE
                    (FIS_FILESTORAGEID, FSH_FILESTORAGEHOSTID, FIS_LOCATION, FIS_SIZE, FIS_CREATED)
                VALUES
                    (DV_FILESTORAGE_SEQ.nextval, :HostId, :Location, :FileSize, :UtcNow)
                RETURNING FIS_FILESTORAGEID INTO :Id
                """;

            var param = new DynamicParameters();

            // Location is stored relative to the host's path (the time folders plus the file
            // name); the host itself is recorded separately through HostId.
            param.Add("Location", Path.Combine(partialPath, filename));
            param.Add("FileSize", fileInfo.Length);
            param.Add("HostId", fileStorageHost.Id);
            param.Add("UtcNow", DateTime.UtcNow);
            param.Add("Id", dbType: System.Data.DbType.Int64, direction: System.Data.ParameterDirection.Output);

            await _dbConnection.ExecuteAsync(storeInfrastructureFileInFileStorage, param);

            _logger.LogDebug("Inserted file into DV_FILESTORAGE with ID: {FileStorageId}, Location: {Location}, Size: {Size}",
                param.Get<long>("Id"), partialPath, fileInfo.Length);

            return (param.Get<long>("Id"), fullFilePath, fileCreated);
        }
        catch
        {
            if (fileCreated)
            {
                Utils.TryDeleteFile(fullFilePath, _logger);
            }

            throw;
        }
    }
}
