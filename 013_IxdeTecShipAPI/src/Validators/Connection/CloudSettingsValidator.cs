/*
 * Validates a CloudSettingsDto with FluentValidation, applying the shared MaxDigits rule to five
 * settings, each with its own limit.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.Connection;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.Connection
{
    public class CloudSettingsValidator : AbstractValidator<CloudSettingsDto>
    {
        public CloudSettingsValidator()
        {
            // Each limit passed to MaxDigits applies only to its own property, so changing one
            // number leaves the other four rules unaffected.
            RuleFor(c => c.ScheduleMethod).MaxDigits(2);
            RuleFor(c => c.NotifyLcrFail).MaxDigits(6);
            RuleFor(c => c.LcrDelay).MaxDigits(3);
            RuleFor(c => c.SeaUpdateInterval).MaxDigits(4);
            RuleFor(c => c.ConnectionInterval).MaxDigits(4);
        }
    }
}
