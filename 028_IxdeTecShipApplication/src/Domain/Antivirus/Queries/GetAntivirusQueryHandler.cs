using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Antivirus;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common.Domain.Queries;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Antivirus.Queries;

/// <summary>
/// The antivirus installer is delivered to the ship by the to-ship file transfer that DV_VESSEL
/// names as its antivirus application (TPI_AVTHIRDPARTYINID): the newest file in that transfer's
/// folder, a relative folder being taken within the data folder.
/// </summary>
public class GetAntivirusQueryHandler(DbConnection dbConnection, IMediator mediator)
    : BaseHandler(dbConnection), IRequestHandler<GetAntivirusQuery, AntivirusDto>
{
    public async Task<AntivirusDto> Handle(GetAntivirusQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT tpi.TPI_DIRNAME
                    FROM DV_VESSEL ves
                    JOIN DV_THIRDPARTYIN tpi ON tpi.TPI_THIRDPARTYINID = ves.TPI_AVTHIRDPARTYINID
                    WHERE NVL(tpi.TPI_ROWSTATUS, 0) = 0";
        var folder = await _dbConnection.QueryFirstOrDefaultAsync<string>(sql);

        if (string.IsNullOrEmpty(folder))
        {
            return new AntivirusDto { AntivirusExists = false };
        }

        if (!Path.IsPathRooted(folder))
        {
            folder = Path.Combine(await mediator.Send(new GetDataDirQuery(), cancellationToken), folder);
        }

        var installer = Directory.Exists(folder)
            ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;

        return new AntivirusDto
        {
            AntivirusExists = installer != null,
            AntivirusLocation = installer?.FullName,
            AntivirusName = installer?.Name
        };
    }
}
