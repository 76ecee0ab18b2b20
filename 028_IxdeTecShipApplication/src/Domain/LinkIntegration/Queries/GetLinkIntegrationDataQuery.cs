/*
 * Fetches the link integration row matching both an installation id and a vessel id, and Dapper
 * maps the aliased columns onto LinkIntegrationDataDto. The handler returns Dapper's task without
 * awaiting it. The result is null when no row matches, and only the first row is returned if
 * several do.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.LinkIntegration;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.LinkIntegration.Queries
{
    public record GetLinkIntegrationDataQuery(string LinkInstallationId, long VesselId) : IRequest<LinkIntegrationDataDto>;
    
    public class GetLinkIntegrationDataQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetLinkIntegrationDataQuery, LinkIntegrationDataDto>
    {
        public Task<LinkIntegrationDataDto> Handle(GetLinkIntegrationDataQuery request, CancellationToken cancellationToken)
        {
            var linkIntegrationDataDto = _dbConnection.QueryFirstOrDefaultAsync<LinkIntegrationDataDto>(LinkIntegrationDataSqlQuery(), new
            {
                request.LinkInstallationId,
                request.VesselId,
            });

            return linkIntegrationDataDto;
        }

        #region SqlQueries

        private static string LinkIntegrationDataSqlQuery()
        {
            // Column aliases must match the DTO property names. A null installation id never
            // matches, since SQL equality with NULL is never true.
            return @"SELECT
               LIN_LINKINTEGRATIONID Id,
               VES_VESSELID VesselId,
	           LIN_INSTALLATIONID LinkInstallationId,
               LIN_STATUS Status,
               LIN_ERRORTEXT ErrorText
           FROM DV_LINKINTEGRATION
           WHERE LIN_INSTALLATIONID = :LinkInstallationId AND VES_VESSELID = :VesselId";
        }

        #endregion
    }
}
