/*
 * Validates a gateway edit with a single rule on its optional override duration.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.NetworkControl.Gateway;

public class UpdateGatewayValidator : AbstractValidator<EditNCGatewayDto>
{
    public UpdateGatewayValidator()
    {
        RuleFor(x => x.OverrideDuration)
            .Must(BeInTheFuture)
            .WithMessage("Invalid expiration date for override");
    }

    /// <summary>
    /// A null duration passes, so leaving it out is allowed. Otherwise it must be positive, so 15
    /// passes while 0 or -5 fails with the expiration message.
    /// </summary>
    protected bool BeInTheFuture(int? minutes)
    {
        return !minutes.HasValue || minutes > 0;
    }
}
