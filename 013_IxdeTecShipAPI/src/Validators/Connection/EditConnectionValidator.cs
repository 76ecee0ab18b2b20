/*
 * Checks an edited connection's port and hostname with shared rules, and the hostname goes through
 * the IPv4 address rule.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.Connection;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.Connection;

public class EditConnectionValidator : AbstractValidator<EditConnectionDto>
{
    public EditConnectionValidator()
    {
        RuleFor(c => c.Port).IsValidPort();
        RuleFor(c=> c.Hostname).IsValidIpV4Address();
    }
}
