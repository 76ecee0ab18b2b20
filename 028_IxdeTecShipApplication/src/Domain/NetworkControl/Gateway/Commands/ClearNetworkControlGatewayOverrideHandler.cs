/*
 * Clears a manual override on a network control gateway by pushing the gateway back to its default
 * online state and then resetting the stored override record. The default comes from the failover
 * configuration when the command carries a carrier vessel id. Otherwise it comes from the gateway
 * list filtered by IP, and that gateway must allow override. A lookup error stops the command
 * before the network control client is called. A client error stops it before the store is
 * touched, so stored state changes only after the gateway accepted the new state.
 */
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using IxdeTec.Ship.Common.Sqlite;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Commands;

public class ClearNetworkControlGatewayOverrideHandler : BaseHandler, IRequestHandler<ClearNetworkControlGatewayOverride, ErrorResult>
{
    private readonly ILogger<ClearNetworkControlGatewayOverrideHandler> _logger;
    private readonly IMediator _mediator;
    private readonly INCGatewayStateRepository _gatewayStateRepository;
    private readonly INetworkControlClient _ncClient;

    public ClearNetworkControlGatewayOverrideHandler(
        DbConnection dbConnection,
        ILogger<ClearNetworkControlGatewayOverrideHandler> logger,
        IMediator mediator,
        INCGatewayStateRepository gatewayStateRepository,
        INetworkControlClient ncClient) : base(dbConnection)
    {
        _logger = logger;
        _mediator = mediator;
        _gatewayStateRepository = gatewayStateRepository;
        _ncClient = ncClient;
    }

    public async Task<ErrorResult> Handle(ClearNetworkControlGatewayOverride cmd, CancellationToken cancellationToken)
    {
        bool initAsOnline;
        ErrorResult ncError;

        if (cmd.CarrierVesselId != null)
        {
            (initAsOnline, ncError) = await GetInitAsOnlineFromConfig(cmd, cancellationToken);
        }
        else
        { 
            (initAsOnline, ncError) = await GetInitAsOnlineFromGateway(cmd, cancellationToken); 
        }

        // Any error from either lookup is returned unchanged, and the gateway is left as it is.
        if (ncError != null)
        {
            return ncError;
        }

        // The client's result value is discarded; only its error decides the outcome.
        var (_, error) = await _ncClient.SetGatewayAsync(initAsOnline, cmd.GatewayIp, cancellationToken);

        if (error != null)
        {
            _logger.LogError("[{Command}] Error while setting network control gateway: {Error}", 
                nameof(ClearNetworkControlGatewayOverride), error.Message);

            return error;
        }

        await UpdateDBState(cmd);

        // error is null at this point, so a null result signals success to the caller.
        return error;
    }

    /// <summary>
    /// Takes the first gateway that matches the IP. A lookup error and an empty result both give
    /// 400 with the same message, so the caller cannot tell them apart. A gateway whose
    /// AllowOverride is false gives 403.
    /// </summary>
    private async Task<(bool, ErrorResult?)> GetInitAsOnlineFromGateway(ClearNetworkControlGatewayOverride cmd, CancellationToken cancellationToken)
    {
        var gateways = await _mediator.Send(new GetNetworkControlGateways { GatewayIp = cmd.GatewayIp }, cancellationToken);

        if (gateways.Item2 != null)
        {
            _logger.LogError("[{Command}] Gateway check failed, error: {ErrorResult}", 
                nameof(ClearNetworkControlGatewayOverride), gateways.Item2.Message);

            return ErrorResult.Failure<bool>(HttpStatusCode.BadRequest, "Invalid gateway provided");
        }

        var gateway = gateways.Item1.FirstOrDefault();

        if (gateway == null)
        {
            return ErrorResult.Failure<bool>(HttpStatusCode.BadRequest, "Invalid gateway provided");
        }

        if (!gateway.AllowOverride)
        {
            _logger.LogWarning("[{Command}] Override not allowed for gateway with carrier vessel ID: '{CarrierVesselId}'",
                    nameof(ClearNetworkControlGatewayOverride), gateway.CarrierVesselId);

            return ErrorResult.Failure<bool>(HttpStatusCode.Forbidden, "Connection gateway does not allow override");
        }

        return ErrorResult.Success(gateway.InitAsOnline);
    }

    private async Task<(bool, ErrorResult?)> GetInitAsOnlineFromConfig(ClearNetworkControlGatewayOverride cmd, CancellationToken cancellationToken)
    {
        // .Value cannot throw here because Handle calls this method only when CarrierVesselId is
        // set.
        var (data, error) = await _mediator.Send(new GetFailoverConfigurationQuery { CarrierVesselId = cmd.CarrierVesselId.Value }, cancellationToken);

        if (error != null)
        {
            _logger.LogError("[{Command}] Failover config check failed, error: {ErrorResult}",
                nameof(ClearNetworkControlGatewayOverride), error.Message);

            // Every lookup error is reported as 404, whatever its original status was; only its
            // message is logged.
            return ErrorResult.Failure<bool>(HttpStatusCode.NotFound, "Failover configuration not found");
        }

        // Only InitAsOnline is read from the configuration on this path.
        return ErrorResult.Success(data.InitAsOnline);
    }

    /// <summary>
    /// With no stored row yet, it creates one already in the non-override state with no expiration.
    /// Otherwise the repository clears the override on the existing row.
    /// </summary>
    private async Task UpdateDBState(ClearNetworkControlGatewayOverride cmd)
    {
        var existingGateway = await _gatewayStateRepository.GetByIp(cmd.GatewayIp);

        if (existingGateway == null)
        {
            await _gatewayStateRepository.Create(new GatewayState
            {
                GatewayIp = cmd.GatewayIp,
                Override = false,
                OverrideExpiration = null
            });
        }
        else
        {
            await _gatewayStateRepository.ClearOverride(cmd.GatewayIp);
        }
    }
}
