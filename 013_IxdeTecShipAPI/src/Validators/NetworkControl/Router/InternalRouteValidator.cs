/*
 * Validates an internal route request: adapter, source and destination pass the shared IP range
 * check, and the description goes through the shared MaxLengthMessage(200) rule.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.NetworkControl.Router;

public class InternalRouteValidator : AbstractValidator<CreateInternalRouteDto>
{
    public InternalRouteValidator()
    {
        RuleFor(i => i.AdapterIp).IsValidIpRange();
        RuleFor(i => i.Source).IsValidIpRange();
        RuleFor(i => i.Destination).IsValidIpRange();
        // NotNull rejects only a null description, so an empty one passes.
        RuleFor(i => i.Description).NotNull().MaxLengthMessage(200);
    }

}
