/*
 * Validates an access assignment: group ids must be positive and ranks non-empty, and when
 * AccessibleByEveryone is set both lists must be empty.
 */
using FluentValidation;

namespace Dorrano.Identity.Shared.Validators;
public class AccessAssignmentDtoValidator : AbstractValidator<Dtos.AccessAssignmentDto>
{
    public AccessAssignmentDtoValidator()
    {
        RuleForEach(dto => dto.AccessibleGroupsIds)
            .GreaterThan(0);

        RuleForEach(dto => dto.AccessibleRanks)
            .NotEmpty();

        // For example, everyone-access that also lists group id 3 fails.
        RuleFor(dto => dto.AccessibleGroupsIds)
            .Empty()
                .When(dto => dto.AccessibleByEveryone);

        RuleFor(dto => dto.AccessibleRanks)
            .Empty()
                .When(dto => dto.AccessibleByEveryone);
    }
}
