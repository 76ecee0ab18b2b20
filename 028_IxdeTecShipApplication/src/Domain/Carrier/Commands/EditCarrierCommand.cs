/*
 * A MediatR request with new TLS, host, port and IP settings for one carrier configuration,
 * answered with an ErrorResult.
 */
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Commands;

public class EditCarrierCommand : IRequest<ErrorResult>
{
    public long CarrierVesselConfId { get; set; }
    public bool TlsEnabled { get; set; }
    public string Hostname { get; set; }
    public int Port { get; set; }
    public string GatewayIp { get; set; }
    public string EquipmentIp { get; set; }
}
