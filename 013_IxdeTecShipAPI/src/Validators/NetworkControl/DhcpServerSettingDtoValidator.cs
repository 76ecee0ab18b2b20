/*
 * Validates DHCP server settings with FluentValidation: the server address, range bounds and
 * netmask must be non-empty and pass the shared IP checks, options must be non-empty strings, and
 * leases are checked in four separate per-element rule blocks. The last block asks the mediator
 * whether a lease IP already exists, so this validator needs an async validation call.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.NetworkControl;

public class DhcpServerSettingDtoValidator : AbstractValidator<DhcpServerSettingDto>
{
    public DhcpServerSettingDtoValidator(IMediator mediator)
    {
        RuleFor(r => r.Ip).NotEmpty().IsValidIpV4Address();
        RuleFor(r => r.RangeStart).NotEmpty().IsValidIpRange();
        RuleFor(r => r.RangeEnd).NotEmpty().IsValidIpRange();
        RuleFor(r => r.Netmask).NotEmpty().IsValidIpRange();
        // Each option must be non-empty, but an empty Options list passes.
        RuleFor(r => r.Options).NotNull().ForEach(o => { o.NotEmpty(); });
        // NotNull here applies to each lease element, not to the Leases list.
        RuleForEach(r => r.Leases).NotNull().ChildRules(l =>
        {
            l.RuleFor(x => x.Ip).NotEmpty().IsValidIpRange();
        });
        RuleForEach(r => r.Leases).NotNull().ChildRules(l =>
        {
            l.RuleFor(x => x.Hostname).NotNull();
        });
        RuleForEach(r => r.Leases).NotNull().ChildRules(l =>
        {
            // The MAC is optional, so a null or empty value skips the format check.
            l.RuleFor(x => x.Mac).IsAValidMacAddress().When(x => !string.IsNullOrEmpty(x.Mac));
        });
        RuleForEach(r => r.Leases).NotNull().ChildRules(l =>
        {
            l.RuleFor(x => x).NotEmpty().MustAsync(async (x, cancellationToken) =>
                {
                    // The query gets both the lease Id and its Ip, and a true result means a
                    // conflicting lease.
                    var exists = await mediator.Send(new DhcpLeaseIpExistsQuery
                    {
                        Id = x.Id,
                        Ip = x.Ip
                    }, cancellationToken);
                    // The result is inverted so that an existing lease fails the rule, with a
                    // message naming the IP.
                    return !exists;
                })
                .WithMessage(x => $"'{x.Ip}' already has an existing DHCP lease");
        });
    }
}
