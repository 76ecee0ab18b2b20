/*
 * Validates an HTTP proxy through constructor-registered rules: an address format check, two
 * identifier checks, and a cross-field size comparison.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using FluentValidation;
using JetBrains.Annotations;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Connection
{
    [UsedImplicitly]
    public class CreateHttpProxyValidator : AbstractValidator<HttpProxyDto>
    {
        public CreateHttpProxyValidator(IMediator mediator)
        {
            SharedValidators.IsValidIpV4Address(RuleFor(x => x.RedirectIpAddress));
            SharedValidators.IdExistsInTable(RuleFor(x => x.CloudProxyServerId), mediator, new ShoreProxyTable());
            SharedValidators.IdExistsInTable(RuleFor(x => x.ContentFilterId), mediator, new Web4SeaFilterTable());

            // The predicate reads MaxObjectSize from the whole model; equal sizes pass, so min 10
            // with max 10 succeeds while min 20 with max 10 fails.
            RuleFor(x => x.MinObjectSize)
                .Must((model, field) => model.MaxObjectSize >= field)
                .WithMessage("Minimum size cannot be bigger than maximum size");
        }
    }
}
