using System.Data.Common;
using System.Runtime.InteropServices;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Ship;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Ship.Queries;

/// <summary>
/// The ship's DV_VESSEL row (null when there is none), with the operating system and architecture
/// of the machine the ship API runs on.
/// </summary>
public class GetShipInfoQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection),
    IRequestHandler<GetShipInfoQuery, ShipDto>
{
    public async Task<ShipDto> Handle(GetShipInfoQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT ves.VES_VESSELID Id,
                           ves.VES_NAME Name,
                           ves.VES_INSTALLEDVERSION Version,
                           ves.VES_SERIAL Serial,
                           ves.VES_IMONUMBER ImoNumber,
                           ves.VES_INSTALLATIONDATE InstallationDate
                    FROM DV_VESSEL ves";
        var ship = await _dbConnection.QueryFirstOrDefaultAsync<ShipDto>(sql);

        if (ship == null)
        {
            return null;
        }

        // Readers take the strings without null checks (ShipDto).
        ship.Name ??= string.Empty;
        ship.Version ??= string.Empty;
        ship.Serial ??= string.Empty;
        ship.ImoNumber ??= string.Empty;
        ship.InstallationDate = DateTime.SpecifyKind(ship.InstallationDate, DateTimeKind.Utc);
        ship.WindowsEdition = RuntimeInformation.OSDescription;
        ship.Architecture = RuntimeInformation.OSArchitecture.ToString();
        return ship;
    }
}
