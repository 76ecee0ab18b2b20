/*
 * Checks carrier update input with shared rule extensions: it needs a valid port, IPv4 gateway and
 * equipment addresses, and a hostname that may be an IP or a domain.
 */
using IxdeTec.Ship.API.Validators.Shared;
using FluentValidation;
using IxdeTec.Ship.Application.Dtos.Carrier;

namespace IxdeTec.Ship.API.Validators.Carrier;
public class UpdateCarrierValidator : AbstractValidator<UpdateCarrierDto> {
    public UpdateCarrierValidator() {
        RuleFor(dto => dto.Port).IsValidPort();
        RuleFor(dto => dto.GatewayIp).IsValidIpV4Address();
        RuleFor(dto => dto.EquipmentIp).IsValidIpV4Address();
        // Ip or domain
        RuleFor(dto => dto.Hostname).IsValidIpOrHost();
    }
}
