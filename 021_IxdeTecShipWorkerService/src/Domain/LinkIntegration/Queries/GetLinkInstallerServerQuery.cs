/*
 * Reads every host IP row from DV_DUALOGHOST and maps the set to an apps server base URL. The
 * static FromHostIps does the mapping, so it can be called without a database connection.
 */
using System.Data.Common;
using IxdeTec.Ship.Common.Mediation;
using Dapper;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Queries;

/// <summary>
/// Resolves which apps server (dev/QA) the vessel is registered on
/// by reading the host IP set stored in DV_DUALOGHOST.
/// </summary>
public record GetLinkInstallerServerQuery : IRequest<string>;

public class GetLinkInstallerServerQueryHandler : IRequestHandler<GetLinkInstallerServerQuery, string>
{
    private readonly DbConnection _dbConnection;

    private const string DevHostIp = "192.168.5.241";
    private const string QaHostIp = "10.50.204.140";

    public GetLinkInstallerServerQueryHandler(DbConnection _dbConnection)
    {
        this._dbConnection = _dbConnection;
    }

    public async Task<string> Handle(GetLinkInstallerServerQuery request, CancellationToken cancellationToken)
    {
        var cmd = new CommandDefinition(
             "SELECT dd.DUH_IP FROM DV_DUALOGHOST dd",
             cancellationToken: cancellationToken);

        var hostIps = await _dbConnection.QueryAsync<string>(cmd);

        return FromHostIps(hostIps);
    }

    /// <summary>
    /// The first constant is checked first, so when both addresses are present the first URL wins.
    /// Null is returned when neither matches, including for an empty table, even though Handle's
    /// declared result type is a non-nullable string.
    /// </summary>
    public static string? FromHostIps(IEnumerable<string> hostIps)
    {
        var list = hostIps.ToList();
        if (list.Contains(DevHostIp))
            return "https://apps-dev.example";
        if (list.Contains(QaHostIp))
            return "https://apps-qa.example";

        return null;
    }
}
