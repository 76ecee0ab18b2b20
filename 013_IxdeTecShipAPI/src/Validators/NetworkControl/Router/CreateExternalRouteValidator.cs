/*
 * Validates an external route request: adapter, source and destination must pass the shared IP
 * range check, the DNS server must be a comma-separated IPv4 list, and the timeout must stay below
 * 100000000.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.NetworkControl.Router;

public class CreateExternalRouteValidator : AbstractValidator<CreateExternalRouteDto>
{
    public CreateExternalRouteValidator()
    {
        RuleFor(e => e.AdapterIp).IsValidIpRange();
        RuleFor(e => e.Source).IsValidIpRange();
        RuleFor(e => e.Destination).IsValidIpRange();
        RuleFor(e => e.DnsServer).IsValidCommaSeparatedIpV4Address();
        RuleFor(e => e.Timeout).LessThan(100000000);
    }
}
