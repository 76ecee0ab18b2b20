/*
 * Switches a network control gateway on or off and records the outcome in the local gateway state
 * store. When the command requests an override, the failover configuration for its carrier vessel
 * must load and allow override before anything else happens. The Enable flag then goes to the
 * network control client. Only if that call returns no error is the stored row created or updated,
 * so a failed switch leaves the store unchanged.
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

public class SetNetworkControlGatewayHandler : BaseHandler, IRequestHandler<SetNetworkControlGatewayCommand, ErrorResult>
{
    private readonly ILogger<SetNetworkControlGatewayHandler> _logger;
    private readonly IMediator _mediator;
    private readonly INCGatewayStateRepository _gatewayStateRepository;
    private readonly INetworkControlClient _ncClient;

    public SetNetworkControlGatewayHandler(
        DbConnection dbConnection,
        ILogger<SetNetworkControlGatewayHandler> logger,
        IMediator mediator,
        INCGatewayStateRepository gatewayStateRepository,
        INetworkControlClient ncClient) : base(dbConnection)
    {
        _logger = logger;
        _mediator = mediator;
        _gatewayStateRepository = gatewayStateRepository;
        _ncClient = ncClient;
    }

    public async Task<ErrorResult> Handle(SetNetworkControlGatewayCommand cmd, CancellationToken cancellationToken)
    {
        // A null Override counts as false, so the failover check runs only on an explicit true.
        if (cmd.Override.GetValueOrDefault())
        {
            // A missing CarrierVesselId becomes 0 and is looked up as that value.
            var (failoverConfigurationDto, failoverConfigurationError) = await _mediator.Send(
                new GetFailoverConfigurationQuery { CarrierVesselId = cmd.CarrierVesselId.GetValueOrDefault() }, 
                cancellationToken);

            if (failoverConfigurationError != null)
            {
                _logger.LogError("[{Command}] Failover config check failed, error: {ErrorResult}",
                    nameof(SetNetworkControlGatewayCommand), failoverConfigurationError.Message);

                // Any configuration error is reported as 404, whatever its original status was.
                return ErrorResult.Failure(HttpStatusCode.NotFound, "Failover configuration not found");
            }

            // Check if the gateway allows overrides based on the carrier vessel configuration.
            if (!failoverConfigurationDto.AllowOverride)
            {
                _logger.LogWarning("Override not allowed for gateway with carrier vessel ID: '{CarrierVesselId}'", 
                    cmd.CarrierVesselId);

                return ErrorResult.Failure(HttpStatusCode.Forbidden, "Connection gateway does not allow override");
            }
        }

        // Only Enable and the IP reach the client; the Online and override values are kept in the
        // local store alone.
        var (_, ncError) = await _ncClient.SetGatewayAsync(cmd.Enable, cmd.GatewayIp, cancellationToken);

        if (ncError != null)
        {
            _logger.LogError("[{Command}] Error while setting network control gateway: {Error}", 
                nameof(SetNetworkControlGatewayCommand), ncError.Message);

            return ncError;
        }

        await UpdateDBState(cmd);

        // ncError is null at this point, so a null result signals success.
        return ncError;
    }

    /// <summary>
    /// The MAC address and Enable are always taken from the command, even when the MAC is null. For
    /// example, with a stored Override of true, a command with Override true and no
    /// OverrideExpiration stores a null expiration.
    /// </summary>
    private async Task UpdateDBState(SetNetworkControlGatewayCommand cmd)
    {
        var gateway = await _gatewayStateRepository.GetByIp(cmd.GatewayIp);

        if (gateway == null)
        { 
            // A new row takes the command's values as given, except that a null Override is stored
            // as false.
            await _gatewayStateRepository.Create(new GatewayState
            {
                GatewayMacAddress = cmd.GatewayMac,
                GatewayIp = cmd.GatewayIp,
                Override = cmd.Override.GetValueOrDefault(),
                Enable = cmd.Enable,
                Online = cmd.Online,
                OverrideExpiration = cmd.OverrideExpiration
            });
        }
        else
        {
            // Null fields in the command keep the stored Override, Online and expiration; the
            // expiration is dropped when this call explicitly clears the override.
            await _gatewayStateRepository.Update(new GatewayState
            {
                GatewayMacAddress = cmd.GatewayMac,
                GatewayIp = cmd.GatewayIp,
                Override = cmd.Override.HasValue ? cmd.Override : gateway.Override,
                Enable = cmd.Enable,
                Online = cmd.Online.HasValue ? cmd.Online : gateway.Online,
                OverrideExpiration = cmd.Override.HasValue
                    ? (cmd.Override.Value ? cmd.OverrideExpiration : null)
                    : gateway.OverrideExpiration
            });
        }
    }
}
