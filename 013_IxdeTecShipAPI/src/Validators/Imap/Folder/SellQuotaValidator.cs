/*
 * Validates a quota sale by running the buyer id through the shared ActiveHireValidator rule,
 * which is given the injected mediator.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Imap.Folder;

public class SellQuotaValidator : AbstractValidator<SellQuotaDto>
{
    public SellQuotaValidator(IMediator mediator)
    {
        RuleFor(x => x.BuyerId)
            .ActiveHireValidator(mediator);

        RuleFor(x => x.Amount);
            
        RuleFor(x => x.Price);
    }
}
