/*
 * Validates cloud settings updates. The schedule method must be a defined enum value, and four
 * numeric intervals or delays each get a digit limit from the shared MaxDigits extension.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.Connection;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.Connection;

public class UpdateCloudSettingsValidator : AbstractValidator<UpdateCloudSettingsDto>
{
    public UpdateCloudSettingsValidator()
    {
        // FluentValidation's IsInEnum rejects a number cast to the enum that matches none of its
        // declared members.
        RuleFor(c => c.ScheduleMethod)
            .IsInEnum();
        
        RuleFor(c => c.NotifyLcrFail)
            .MaxDigits(6);
        
        RuleFor(c => c.LcrDelay)
            .MaxDigits(3);
        
        RuleFor(c => c.SeaUpdateInterval)
            .MaxDigits(4);
        
        RuleFor(c => c.ConnectionInterval)
            .MaxDigits(4);
    }
}
