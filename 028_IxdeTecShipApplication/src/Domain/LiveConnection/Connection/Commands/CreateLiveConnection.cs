/*
 * Starts a new live connection by inserting a connection row and then two transmission rows, one
 * for upload and one for download, then caches the result. Each row takes its id from a database
 * sequence, and the RETURNING clause passes that id back. The order of steps matters: the
 * transmission inserts use the connection id that the first insert writes onto the DTO. The cache
 * is set only after all three inserts succeed; any exception is logged and reported as false.
 */
using System.Data;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Connection.Commands;

public record CreateLiveConnectionCommand : IRequest<bool>;

public class CreateConnectionHandler : BaseHandler, IRequestHandler<CreateLiveConnectionCommand, bool>
{
    private readonly IMediator _mediator;
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly ILogger<CreateConnectionHandler> _logger;

    public CreateConnectionHandler(
        DbConnection dbConnection,
        IMediator mediator,
        IShipApiCacheProvider shipApiCacheProvider,
        ILogger<CreateConnectionHandler> logger) : base(dbConnection)
    {
        _mediator = mediator;
        _shipApiCacheProvider = shipApiCacheProvider;
        _logger = logger;
    }

    public async Task<bool> Handle(CreateLiveConnectionCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Creating new connection.", nameof(CreateConnectionHandler));
        
        try
        {   
            // In memory the new connection is marked ConnectionInProgress, while the row inserted
            // below is given LogonOK as its status.
            var liveConnectionDto = new LiveConnectionDto
            {
                StartTime = DateTime.UtcNow,
                Status = ConnectionStatus.ConnectionInProgress,
            };
            
            // Must run first, because it fills liveConnectionDto.Id, which both transmission
            // inserts store as their connection id.
            await CreateConnectionAsync(liveConnectionDto);
            await CreateUploadTransmissionAsync(liveConnectionDto);
            await CreateDownloadTransmissionAsync(liveConnectionDto);
            
            _shipApiCacheProvider.SetLiveConnection(liveConnectionDto);
            
            _logger.LogInformation("[{ClassName}] New connection created with id: {ConnectionId}.", nameof(CreateConnectionHandler), liveConnectionDto.Id);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning("[{ClassName}] Error during performing operation on database, Message: {ExceptionMessage}", nameof(CreateConnectionHandler), e.Message);
            return false;
        }
    }

    private async Task CreateUploadTransmissionAsync(LiveConnectionDto liveConnectionDto)
    {
        // Upload transmissions use protocol id 3 and download transmissions use 4; the close
        // handler reaches them through UploadTransmission and DownloadTransmission.
        liveConnectionDto.UploadTransmission = await CreateTransmissionAsync(liveConnectionDto.Id, 3L);
    }
    
    private async Task CreateDownloadTransmissionAsync(LiveConnectionDto liveConnectionDto)
    {
        liveConnectionDto.DownloadTransmission = await CreateTransmissionAsync(liveConnectionDto.Id, 4L);
    }
    
    private async Task CreateConnectionAsync(LiveConnectionDto liveConnectionDto)
    {
        const string sql = """
              INSERT INTO DV_CONNECTION dc (
                dc.CVC_CARRIERVESSELID,
                dc.CON_CONNECTIONID,
                dc.VES_VESSELID,
                dc.CON_STATUS,
                dc.CON_STARTTIME,
                dc.CON_ENDTIME,
                dc.CON_DEVICEERROR,
                dc.CON_SCHEDULED,
                dc.CON_SESSIONID,
                dc.CON_SERVICE)
              VALUES (
                :CarrierId,
                DV_CONNECTION_SEQ.NEXTVAL,
                :VesselId,
                :ConnectionStatus,
                :StartTime,
                :EndTime,
                :DeviceError,
                :Scheduled,
                :SessionId,
                :Service)
              RETURNING CON_CONNECTIONID INTO :Id
            """;

        // Only Item1 of the returned tuple is used; if reading the carrier or its Id throws, the
        // exception ends up in Handle's catch and the command returns false.
        var carrier = (await _mediator.Send(new GetCurrentCarrierQuery())).Item1;
        var param = new DynamicParameters();
        param.Add("CarrierId", carrier.Id);
        // The vessel id is looked up again for each transmission insert, not reused from here.
        param.Add("VesselId", await GetVesselId());
        param.Add("ConnectionStatus", ConnectionStatus.LogonOK);
        param.Add("StartTime", liveConnectionDto.StartTime);
        // The end time starts out equal to the start time; the close handler later overwrites it
        // with the real end time.
        param.Add("EndTime", liveConnectionDto.StartTime);
        param.Add("DeviceError", 0);
        param.Add("Scheduled", 8);
        param.Add("SessionId", 0);
        param.Add("Service", 8);
        // Output parameter that Oracle fills from RETURNING ... INTO; it can only be read with Get
        // after ExecuteAsync has completed.
        param.Add("Id", dbType: DbType.Int64, direction: ParameterDirection.Output);
        
        await _dbConnection.ExecuteAsync(sql, param);

        var id = param.Get<long>("Id");
        liveConnectionDto.Id = id;
    }

    private async Task<LiveTransmissionDto> CreateTransmissionAsync(long liveConnectionId, long protocolId)
    {
        const string sql = """
              INSERT INTO DV_TRANSMISSION dt (
                dt.TRA_TRANSMISSIONID,
                dt.CON_CONNECTIONID,
                dt.VES_VESSELID,
                dt.TRA_STATUS,
                dt.TRA_PROTOCOLID,
                dt.TRA_DEVICEERROR)
              VALUES (
                DV_TRANSMISSION_SEQ.NEXTVAL,
                :ConnectionId,
                :VesselId,
                :Status,
                :ProtocolId,
                :DeviceError)
              RETURNING TRA_TRANSMISSIONID INTO :Id
            """;

        // The returned DTO carries only the new Id; StartTime and EndTime stay unset, so the close
        // handler later sets both to its end time.
        var transmission = new LiveTransmissionDto();
        var param = new DynamicParameters();
        param.Add("ConnectionId", liveConnectionId);
        param.Add("VesselId", await GetVesselId());
        param.Add("Status", 0);
        param.Add("ProtocolId", protocolId);
        param.Add("DeviceError", 0);
        param.Add("Id", dbType: DbType.Int64, direction: ParameterDirection.Output);
        
        await _dbConnection.ExecuteAsync(sql, param);
        
        var id = param.Get<long>("Id");
        transmission.Id = id;
        
        return transmission;
    }
}
