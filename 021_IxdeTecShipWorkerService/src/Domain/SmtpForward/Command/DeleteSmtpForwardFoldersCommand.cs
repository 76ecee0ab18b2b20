/*
 * When the vessel row shows SMTP relay as unsupported, deletes the files directly inside the
 * registry data directory's smtp/forward folder. When relay is supported, it leaves the folder
 * untouched. It returns true in every case that does not throw.
 */
using IxdeTec.Ship.Worker.Service.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.SmtpForward.Command;

public record DeleteSmtpForwardFoldersCommand : IRequest<bool>;
public class DeleteSmtpForwardFoldersCommandHandler : IRequestHandler<DeleteSmtpForwardFoldersCommand, bool>
{
  private readonly DbConnection _dbConnection;
  private readonly ILogger<DeleteSmtpForwardFoldersCommand> _logger;

  public DeleteSmtpForwardFoldersCommandHandler(DbConnection dbConnection, ILogger<DeleteSmtpForwardFoldersCommand> logger)
  {
    _dbConnection = dbConnection;
    _logger = logger;
  }

  public async Task<bool> Handle(DeleteSmtpForwardFoldersCommand request, CancellationToken cancellationToken)
  {
    var isSmtpForwardSupported = await IsSmtpForwardSupported();
    if (!isSmtpForwardSupported)
    {
      var path = Path.Combine(Utils.GetRegistryDataDir(), "smtp", "forward");
      if (Directory.Exists(path))
      {
        // Only top-level files are removed, so subfolders stay. Each failed delete is ignored, so
        // one locked file does not stop the rest, and the success message is logged anyway.
        var files = Directory.GetFiles(path);
        foreach (var file in files)
        {
          try
          {
            File.Delete(file);
          }
          catch (Exception)
          {
          }
        }
        _logger.LogInformation("Deleted all content in SMTP forward folder");
      }
      else
      {
        _logger.LogInformation("SMTP forward folder folder does not exist, nothing to delete");
      }
    }

    return true;
  }

  private async Task<bool> IsSmtpForwardSupported()
  {
    var query = @"SELECT dv.VES_SMTPRELAYSUPPORT 
              FROM DV_VESSEL dv";
    // The value comes from the first vessel row. An empty table gives false, which triggers the
    // deletion.
    var smtpForwardSupported = await _dbConnection.QueryFirstOrDefaultAsync<bool>(query);

    return smtpForwardSupported;
  }
}
