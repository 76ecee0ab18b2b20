/*
 * Records a vessel's link integration state in DV_LINKINTEGRATION with one MERGE keyed on the
 * vessel id, so each call either updates that vessel's row or inserts a new one. The command pairs
 * the client request with the vessel id. The handler binds both into the statement through Dapper
 * on the connection given to BaseHandler. It logs and rethrows any failure, and returns success
 * otherwise.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LinkIntegration;
using IxdeTec.Ship.Application.Extensions;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.LinkIntegration.Commands
{
    public record UpsertLinkIntegrationDataCommand(
        UpsertLinkIntegrationDataRequest Request,
        long VesselId) : IRequest<ErrorResult>;
    
    public class UpsertLinkIntegrationDataHandler(
        DbConnection dbConnection,
        ILogger<UpsertLinkIntegrationDataHandler> logger) : BaseHandler(dbConnection), IRequestHandler<UpsertLinkIntegrationDataCommand, ErrorResult>
    {
        private readonly ILogger<UpsertLinkIntegrationDataHandler> _logger = logger;
        
        public async Task<ErrorResult> Handle(UpsertLinkIntegrationDataCommand request, CancellationToken cancellationToken)
        {
            // The match ignores the installation id, so when a vessel's row already exists, its
            // installation id is overwritten with the new one. A new key is the vessel id times
            // 1000000000 plus the next sequence value: vessel 42 with sequence value 7 gives
            // 42000000007.
            const string sql = @"
        MERGE INTO DV_LINKINTEGRATION
        USING DUAL
        ON (VES_VESSELID = :VesselId)
        WHEN MATCHED THEN
            UPDATE SET LIN_STATUS = :Status,
                   LIN_ERRORTEXT = :ErrorText,
                   LIN_INSTALLATIONID = :LinkInstallationId
        WHEN NOT MATCHED THEN
            INSERT (LIN_LINKINTEGRATIONID, VES_VESSELID, LIN_INSTALLATIONID, LIN_STATUS, LIN_ERRORTEXT)
            VALUES ((:VesselId * 1000000000) + DV_LINKINTEGRATION_SEQ.NEXTVAL, :VesselId, :LinkInstallationId, :Status, :ErrorText)
        ";

            // ReSharper disable once CatchAllClause
            try
            {
                // Anonymous member names must equal the bind names in the SQL, and Status is sent
                // as the enum's integer value.
                await _dbConnection.ExecuteAsync(sql, new
                {
                    request.VesselId,
                    LinkInstallationId = request.Request.LinkInstallationId.NullIfEmpty(),
                    Status = (int)request.Request.Status,
                    request.Request.ErrorText,
                });
            }
            catch (Exception e)
            {
                _logger.LogError("[{ClassName}] Unexpected error happened during upsert of link integration data, ExceptionMessage: {ExceptionMessage}", nameof(UpsertLinkIntegrationDataHandler), e.Message);
                throw;
            }
            
            // Success is returned only when the upsert completed; failures are rethrown to the
            // caller.
            return ErrorResult.Success();
        }
    }
}
