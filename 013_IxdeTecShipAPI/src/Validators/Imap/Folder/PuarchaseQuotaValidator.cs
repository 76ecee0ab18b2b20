/*
 * Validates a quota purchase amount. The value must be zero or more, so 0 passes and -1 fails, and
 * the shared MaxDigits limit of 18 is then applied.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Imap.Folder;

public class PuarchaseQuotaValidator : AbstractValidator<PurchaseQuotaDto>
{
    public PuarchaseQuotaValidator(IMediator mediator)
    {
        RuleFor(x => x.Amount)
            .GreaterThanOrEqualTo(0)
            .MaxDigits(18);
    }
}
