/*
 * Reads the vessel's POP3 support flag and cleans the smtp/indir folder under the registry data
 * directory. With support on, it deletes each numerically named user folder whose id is missing
 * from the POP3-enabled user list; with support off, it empties the folder completely but keeps
 * the folder itself. Both queries run through Dapper on the injected connection, and the flag is
 * read before any file is touched. Handle has no try/catch, so query or delete failures surface as
 * exceptions; otherwise it returns true.
 */
using IxdeTec.Ship.Worker.Service.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.Pop.Commands;

/// <summary>
/// Cleans Pop3 folder structure.
/// Deletes folders with user ids that don't have a role with parameter ROLE_PERMISSIONS.POP_USAGE
/// Deletes all Pop3 content if the vessel doesn't have Pop3 feature enabled
/// </summary>
public record DeletePopFoldersCommand : IRequest<bool>;

public class DeletePopFoldersCommandHandler : IRequestHandler<DeletePopFoldersCommand, bool>
{
  private readonly DbConnection _dbConnection;
  private readonly ILogger<DeletePopFoldersCommand> _logger;

  public DeletePopFoldersCommandHandler(DbConnection dbConnection, ILogger<DeletePopFoldersCommand> logger)
  {
    _dbConnection = dbConnection;
    _logger = logger;
  }

  public async Task<bool> Handle(DeletePopFoldersCommand request, CancellationToken cancellationToken)
  {
    var isPop3Supported = await IsPop3Supported();
    if (isPop3Supported)
    {
      // Like the other branch, this one enumerates the folder only if it exists.
      var pop3Dir = new DirectoryInfo(Path.Combine(Utils.GetRegistryDataDir(), "smtp", "indir"));
      // Dapper buffers the rows, so Contains below scans this list once for each folder.
      var usersWithPop3Enabled = await UsersWithPop3Enabled();
      foreach (var folder in pop3Dir.Exists ? pop3Dir.EnumerateDirectories() : Enumerable.Empty<DirectoryInfo>())
      {
        // Folder names that are not numbers are never deleted: "1234" goes when 1234 is absent
        // from the list, while "tmp" stays.
        if (long.TryParse(folder.Name, out var userId) && !usersWithPop3Enabled.Contains(userId))
        {
          _logger.LogInformation("Deleting folder {Folder}", folder.Name);
          folder.Delete(true);
        }
      }
    }
    else
    {
      var path = Path.Combine(Utils.GetRegistryDataDir(), "smtp", "indir");
      if (Directory.Exists(path))
      {
        // Loose files go first, then each subfolder is deleted recursively with everything inside
        // it.
        foreach (var file in Directory.GetFiles(path))
        {
          File.Delete(file);
        }

        foreach (var folder in Directory.GetDirectories(path))
        {
          Directory.Delete(folder, true);
        }

        _logger.LogInformation("Deleted all content in POP3 folder");
      }
      else
      {
        _logger.LogInformation("POP3 folder does not exist, nothing to delete");
      }
    }

    _logger.LogInformation("POP3 cleanup job finished");

    return true;
  }

  /// <summary>
  /// Returns each user once, even when several groups qualify. A group qualifies only if it is
  /// active (row status 0), has POP enabled on its vessel link, and belongs to a vessel with POP
  /// support.
  /// </summary>
  public async Task<IEnumerable<long>> UsersWithPop3Enabled()
  {
    var query = @"
            SELECT distinct du.USR_USERID 
            FROM DV_USER du 
            JOIN DV_USERGROUPMEMBER ugm ON ugm.USR_USERID = du.USR_USERID 
            JOIN DV_USERGROUP ug ON ugm.USG_USERGROUPID = ug.USG_USERGROUPID AND ug.USG_ROWSTATUS = 0
            join dv_vesselusg vug on ug.usg_usergroupid = vug.usg_usergroupid and vug.vug_pop = 1
            join dv_vessel ves on vug.ves_vesselid = ves.ves_vesselid and ves.ves_popsupport = 1";

    var usersWithPop3Enabled = await _dbConnection.QueryAsync<long>(query);

    return usersWithPop3Enabled;
  }

  public async Task<bool> IsPop3Supported()
  {
    var query = @"
            SELECT dv.VES_POPSUPPORT Pop3Supported
            FROM DV_VESSEL dv 
            ";
    // With no WHERE or ORDER BY, the flag comes from whichever vessel row comes first. An empty
    // table gives false, which sends Handle into the wipe-all branch.
    var pop3Supported = await _dbConnection.QueryFirstOrDefaultAsync<bool>(query);

    return pop3Supported;
  }
}
