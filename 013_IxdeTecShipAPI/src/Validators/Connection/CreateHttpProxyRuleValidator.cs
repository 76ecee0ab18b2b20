/*
 * Builds FluentValidation rules for a new HTTP proxy rule in the constructor, combining length
 * limits, an address format check, an enum check and identifier checks delegated to shared helpers
 * with the mediator.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using FluentValidation;
using JetBrains.Annotations;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Connection
{
    /// <summary>
    /// Validates an HTTP proxy rule that is to be created.
    /// </summary>
    [UsedImplicitly]
    public class CreateHttpProxyRuleValidator : AbstractValidator<CreateHttpProxyRuleDto>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateHttpProxyRuleValidator"/> class.
        /// </summary>
        public CreateHttpProxyRuleValidator(IMediator mediator)
        {
            SharedValidators.MaxLengthMessage(RuleFor(x => x.Description), 128);
            
            // The condition applies to the address rule, so null or empty input skips the format
            // check.
            SharedValidators.IsValidIpV4Address(RuleFor(x => x.SourceComputer))
                .When(x => !string.IsNullOrEmpty(x.SourceComputer));

            SharedValidators.MaxLengthMessage(RuleFor(x=>x.MimeType), 255);
            // Priority must match a defined enum member; an integer cast to an undefined value
            // fails.
            RuleFor(x => x.Priority).IsInEnum();
            SharedValidators.IdExistsInTable(RuleFor(x => x.HttpProxyId), mediator, new Web4SeaConfigTable());
            // The two complementary conditions mean exactly one table check runs for CarrierId,
            // chosen by IsCompanyRule.
            SharedValidators.IdExistsInTable(RuleFor(x => x.CarrierId), mediator, new CarrierTable())
                .When(x => x.IsCompanyRule);
            SharedValidators.IdExistsInTable(RuleFor(x => x.CarrierId), mediator, new CarrierVesselConfigTable())
                .When(x => !x.IsCompanyRule);
            SharedValidators.IdExistsInTable(RuleFor(x => x.AccountGroupId), mediator, new UserGroupTable());
            
            SharedValidators.IdExistsInTable(RuleFor(x => x.CloudProxyServerId), mediator, new ShoreProxyTable());
        }
    }
}
