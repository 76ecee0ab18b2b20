/*
 * Validates a new firewall rule. Four referenced ids are each checked against their own table with
 * the injected mediator, and the description gets a length limit. The source address must form a
 * valid IP range when given, and the priority must be a defined enum member.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.NetworkControl.Firewall;

public class CreateFirewallValidator : AbstractValidator<CreateFirewallDto>
{
    public CreateFirewallValidator(IMediator mediator)
    {
        RuleFor(x => x.CarrierId)
            .IdExistsInTable(mediator, new CarrierTable());
        
        RuleFor(x => x.ServiceId)
            .IdExistsInTable(mediator, new ServiceTable());
        
        RuleFor(x => x.CarrierVesselId)
            .IdExistsInTable(mediator, new CarrierVesselConfigTable());
        
        RuleFor(x => x.AccountGroupId)
            .IdExistsInTable(mediator, new UserGroupTable());
        
        RuleFor(x => x.Description)
            .MaxLengthMessage(100);

        // A null or empty SourceComputer skips the IP range check entirely, so an omitted source
        // passes.
        RuleFor(x => x.SourceComputer)
            .IsValidIpRange()
            .When(s => !string.IsNullOrEmpty(s.SourceComputer));
        
        // IsInEnum fails any number cast to the priority enum that matches no declared member.
        RuleFor(x => x.Priority)
            .IsInEnum();
    }
}
