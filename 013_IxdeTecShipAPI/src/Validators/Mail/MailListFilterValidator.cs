/*
 * Rejects a mail list filter whose From date falls after its To date, comparing both after
 * converting them with the AsUtc extension.
 */
using System;
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Extensions;
using FluentValidation;

namespace IxdeTec.Ship.API.Validators.Mail;

public class MailListFilterValidator : AbstractValidator<MailListFilterDto>
{
    public MailListFilterValidator()
    {
        RuleFor(x => x.From)
            .Must((filter, from) => ValidateFromBeforeTo(filter, from))
            .When(x => x.From != null)
            .WithMessage("'From' must not be after 'To'.");
    }

    /// <summary>
    /// Runs only when From is set. A null converted To passes; otherwise From must be at or before
    /// To, so From 10:00 with To 09:00 fails.
    /// </summary>
    private bool ValidateFromBeforeTo(MailListFilterDto filter, DateTime? from)
    {
        var toUtc = filter.To.AsUtc();
        var fromUtc = from.AsUtc();
        return toUtc is null || (fromUtc is not null && fromUtc.Value <= toUtc.Value);
    }
}
