/*
 * Answers a MediatR request with three storage sizes in whole megabytes: files in a sibling folder
 * beside the registry data directory, every file under that directory, and files under a host path
 * read from the database. Each tree is walked recursively and its file lengths are summed, and the
 * query runs only after both disk scans finish.
 */
using System.Data.Common;
using IxdeTec.Ship.Worker.Service.Entities.Storage;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.Storage;

public record GetFolderSizes : IRequest<FolderStorageSize>;

public class GetFolderSizesHandler : IRequestHandler<GetFolderSizes, FolderStorageSize>
{
    private readonly DbConnection _dbConnection;
    private readonly ILogger<GetFolderSizes> _logger;

    public GetFolderSizesHandler(DbConnection dbConnection, ILogger<GetFolderSizes> logger)
    {
        _dbConnection = dbConnection;
        _logger = logger;
    }

    public async Task<FolderStorageSize> Handle(GetFolderSizes request, CancellationToken cancellationToken)
    {
        // Sibling folder name looked for beside the data directory; its contents give the first
        // size.
        const string commonDbOracle =  "oraclexe" ;

        long sizeCommon = 0;
        long sizeComputer = 0;
        long sizeStorage = 0;

        #region Calc Oracle Storage

                    
        var basePath = new DirectoryInfo(Utils.GetRegistryDataDir()) ?? throw new Exception("Data directory not found");

        // Null when the data directory has no parent, which the check below treats as not found.
        var pathIsTypeDb = basePath.Parent?.GetDirectories().Select(x => x.Name).Contains(commonDbOracle);

        if (pathIsTypeDb == true && basePath.Parent != null)
        {
            var oracleCommonPath = Path.Combine(basePath.Parent.FullName, commonDbOracle);

            var nameFiles = new DirectoryInfo(oracleCommonPath).EnumerateFiles("*", SearchOption.AllDirectories);
            sizeCommon = nameFiles.Sum(file => file.Length);
        }
        else
        {
            _logger.LogInformation("Oracle folder not found");
        }


        var nameFolders = new DirectoryInfo(basePath.FullName).EnumerateFiles("*", SearchOption.AllDirectories);

        sizeComputer = nameFolders.Sum(file => file.Length);

        #endregion

        #region Calc File Storage

        // A null path leaves the storage size at 0.
        var fileStorageFolder = await GetMailStorageFolder();
        if (fileStorageFolder != null)
        {
            var nameFilesStorage = new DirectoryInfo(fileStorageFolder).EnumerateFiles("*", SearchOption.AllDirectories);
            sizeStorage = nameFilesStorage.Sum(file => file.Length);
        }

        #endregion

        // Integer division truncates, so 1,572,864 bytes becomes 1 MB and anything below 1,048,576
        // bytes becomes 0.
        return new FolderStorageSize(
            (int)(sizeCommon / 1024 / 1024),
            (int)(sizeComputer / 1024 / 1024),
            (int)(sizeStorage / 1024 / 1024)
        );
    }

    
    /// <summary>
    /// Dapper returns the first matching path, or null when no row is category 0, online and
    /// writable.
    /// </summary>
    private async Task<string?>  GetMailStorageFolder()
    {
        const string getFileStorageSql = """
                SELECT FSH_HOSTPATH
                FROM DV_FILESTORAGEHOST df
                WHERE df.FSH_CATEGORY = 0 AND df.FSH_ONLINE = 1 AND df.FSH_WRITABLE = 1
        """;
        var mailStorageFolder = await _dbConnection.QueryFirstOrDefaultAsync<string>(getFileStorageSql);
       
        return mailStorageFolder;
    }



}
