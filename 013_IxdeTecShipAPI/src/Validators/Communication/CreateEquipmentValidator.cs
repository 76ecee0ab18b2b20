/*
 * Validates equipment-creation DTOs by registering FluentValidation rules once in the constructor,
 * which the framework then applies to each instance. Referenced modem-configuration and carrier
 * ids are checked through the mediator. Most other fields get length or digit limits. Connection
 * settings come as a plain host/port pair and a secure one. Each pair is format-checked when
 * either half is given, and at least one pair must end up complete.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Communication
{
    /// <summary>
    /// The generic parameter, constrained to CreateEquipmentDto, lets DTO types derived from it
    /// reuse these rules unchanged.
    /// </summary>
    public class CreateEquipmentValidator<T> : AbstractValidator<T> where T : CreateEquipmentDto
    {
        public CreateEquipmentValidator(IMediator mediator)
        {
            RuleFor(s => s.Priority).MaxDigits(2);
            // The shared IdExistsInTable rule receives the mediator together with a new table
            // object naming where the id has to exist.
            RuleFor(s => s.ModemId).IdExistsInTable(mediator, new ModemConfigTable());
            RuleFor(s => s.CarrierId).IdExistsInTable(mediator, new CarrierTable());
            RuleFor(s => s.IpRasProfile).MaxLengthMessage(50);
            RuleFor(s => s.Description).NotEmpty().MaxLengthMessage(100);
            // The When guard skips the IPv4 check for null or empty values, so an absent gateway
            // passes.
            RuleFor(s => s.GatewayIp).IsValidIpV4Address().When(s => !string.IsNullOrEmpty(s.GatewayIp));
            RuleFor(s => s.EquipmentIp).IsValidIpV4Address().When(s => !string.IsNullOrEmpty(s.EquipmentIp));
            RuleFor(s => s.ComTimeout).GreaterThanOrEqualTo(0).MaxDigits(6);
            // If either the host or the port is present, both are validated, so a port sent
            // without a host still runs IsValidIpOrHost on the empty host.
            When(s => !string.IsNullOrEmpty(s.IpHost) || s.IpPort.HasValue, () =>
            {
                RuleFor(s => s.IpHost).IsValidIpOrHost();
                RuleFor(s => s.IpPort).IsValidPort();
            });
            When(s => !string.IsNullOrEmpty(s.IpHostSecure) || s.IpPortSecure.HasValue, () =>
            {
                RuleFor(s => s.IpHostSecure).IsValidIpOrHost();
                RuleFor(s => s.IpPortSecure).IsValidPort();
            });
            When(s => !HasHostAndPort(s), () =>
            {
                // The host is demanded only when a port was given and no secure host exists. The
                // three rules below mirror this for the other fields.
                RuleFor(s => s.IpHost).NotEmpty().When(s => string.IsNullOrEmpty(s.IpHostSecure) && s.IpPort.HasValue);
                RuleFor(s => s.IpPort).NotEmpty().When(s => !s.IpPortSecure.HasValue && !string.IsNullOrEmpty(s.IpHost));
                RuleFor(s => s.IpHostSecure).NotEmpty().When(s => string.IsNullOrEmpty(s.IpHost) && s.IpPortSecure.HasValue);
                RuleFor(s => s.IpPortSecure).NotEmpty().When(s => !s.IpPort.HasValue && !string.IsNullOrEmpty(s.IpHostSecure));
            });
            RuleFor(s => s.ConnectionRetries).GreaterThanOrEqualTo(0).MaxDigits(3);
            RuleFor(s => s.PauseBetweenRetries).GreaterThanOrEqualTo(0).MaxDigits(3);
            RuleFor(s => s.InitString1).MaxLengthMessage(50);
            RuleFor(s => s.InitString2).MaxLengthMessage(50);
            RuleFor(s => s.InitString3).MaxLengthMessage(50);
            RuleFor(s => s.InitString4).MaxLengthMessage(50);
            RuleFor(s => s.InitString5).MaxLengthMessage(50);
            RuleFor(s => s.InitString6).MaxLengthMessage(50);
            RuleFor(s => s.Manufacturer).MaxLengthMessage(30);
            RuleFor(s => s.Model).MaxLengthMessage(50);
            RuleFor(s => s.DbSignalRule).MaxLengthMessage(50);
            RuleFor(s => s.ProviderFormat).MaxLengthMessage(100);
            RuleFor(s => s.CheckPin).MaxLengthMessage(100);
            RuleFor(s => s.LoadPin).MaxLengthMessage(100);
            RuleFor(s => s.PreInitAtCmds).MaxDigits(4);
            RuleFor(s => s.FleetEndLineF).MaxLengthMessage(10);
            RuleFor(s => s.FleetNewLine).MaxLengthMessage(10);
            RuleFor(s => s.WaitForUser).MaxDigits(6);
            RuleFor(s => s.WaitForCarrier).MaxDigits(6);
            RuleFor(s => s.OpenComDelay).MaxDigits(6);
            RuleFor(s => s.CloseComDelay).MaxDigits(6);
            RuleFor(s => s.PacketSizeDplx).MaxDigits(8);
            RuleFor(s => s.SlidingWindowDplx).MaxDigits(6);
            RuleFor(s => s.ConnectionRetries).MaxDigits(3);
            RuleFor(s => s.PauseBetweenRetries).MaxDigits(3);
            // These command strings get a wider 300-character limit than the 50-character
            // InitString fields.
            RuleFor(s => s.FbbDefineService).MaxLengthMessage(300);
            RuleFor(s => s.FbbDefineServiceOk).MaxLengthMessage(300);
            RuleFor(s => s.FbbServiceOpen).MaxLengthMessage(300);
            RuleFor(s => s.FbbServiceOpenOk).MaxLengthMessage(300);
            RuleFor(s => s.FbbConnectService).MaxLengthMessage(300);
            RuleFor(s => s.FbbConnectServiceOk).MaxLengthMessage(300);
            RuleFor(s => s.FbbCloseService).MaxLengthMessage(300);
            RuleFor(s => s.FbbCloseServiceOk).MaxLengthMessage(300);
            RuleFor(s => s.FbbServiceClosed).MaxLengthMessage(300);
            RuleFor(s => s.FbbServiceClosedOk).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString1).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString2).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString3).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString4).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString5).MaxLengthMessage(300);
            RuleFor(s => s.ExtInitString6).MaxLengthMessage(300);
        }

        /// <summary>
        /// Written out, this is true when IpHost is non-empty and IpPort has a value, or when the
        /// same holds for IpHostSecure and IpPortSecure.
        /// </summary>
        private static bool HasHostAndPort(CreateEquipmentDto dto)
            => !(string.IsNullOrEmpty(dto.IpHost) || !dto.IpPort.HasValue) || !(string.IsNullOrEmpty(dto.IpHostSecure) || !dto.IpPortSecure.HasValue);
    }
}
