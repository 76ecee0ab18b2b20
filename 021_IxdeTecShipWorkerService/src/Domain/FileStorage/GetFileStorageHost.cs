/*
 * Picks a directory to write stored files into. It queries DV_FILESTORAGEHOST for hosts flagged
 * writable and online, then walks them in whatever order the database returns them, since the
 * query has no ORDER BY. It takes the first host whose path exists or can be created. A host whose
 * directory cannot be created is logged as a warning and skipped; if none qualifies, a plain
 * Exception is thrown, so callers get either a non-null host or a failure.
 */
using IxdeTec.Ship.Worker.Service.Entities.FileStorage;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.FileStorage;

public record GetFileStorageHost : IRequest<FileStorageHost>;

public class GetFileStorageHostHandler(DbConnection _dbConnection, ILogger<GetFileStorageHost> _logger) : IRequestHandler<GetFileStorageHost, FileStorageHost>
{
    public async Task<FileStorageHost> Handle(GetFileStorageHost request, CancellationToken cancellationToken)
    {
        const string sql =
            """
            SELECT df.FSH_FILESTORAGEHOSTID Id, df.FSH_HOSTPATH Path
            FROM DV_FILESTORAGEHOST df 
            WHERE df.FSH_WRITABLE = 1 AND df.FSH_ONLINE = 1
            """;

        var hosts = await _dbConnection.QueryAsync<FileStorageHost>(sql);

        FileStorageHost? fileStorageHost = null;

        foreach (var host in hosts)
        {
            if (host is null) continue;

            if (Directory.Exists(host.Path))
            {
                fileStorageHost = host;
                break;
            }

            // Only reached when the path was missing at the check above; creating it makes the
            // host usable, and an error here moves on to the next host.
            if (!Directory.Exists(host.Path))
            {
                try
                {
                    Directory.CreateDirectory(host.Path);

                    fileStorageHost = host;
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed to access or create directory at host path: {HostPath}. Exception: {Exception}", host.Path, ex.Message);
                    continue;
                }
            }
        }

        if (fileStorageHost == null)
        {
            throw new Exception("No writable and online file storage host found.");
        }

        return fileStorageHost;
    }
}
