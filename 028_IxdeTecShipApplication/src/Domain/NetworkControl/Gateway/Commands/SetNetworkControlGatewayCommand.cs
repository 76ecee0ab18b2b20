/*
 * Carries a request to switch a network control gateway, identified by its IP, on or off, with
 * optional override, MAC, online, expiration and carrier vessel values that the handler checks and
 * stores.
 */
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Commands;

public class SetNetworkControlGatewayCommand : IRequest<ErrorResult>
{
    public required bool Enable { get; set; }
    public bool? Override { get; set; }
    public string? GatewayMac { get; set; }
    public required string GatewayIp { get; set; }
    public bool? Online { get; set; }
    public DateTime? OverrideExpiration { get; set; }
    public double? CarrierVesselId { get; set; }
}
