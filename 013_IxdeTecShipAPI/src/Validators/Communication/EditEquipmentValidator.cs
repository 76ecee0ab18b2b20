/*
 * Reuses the equipment creation rules for edits; the base constructor registers them first, then
 * two identifier checks are added.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using FluentValidation;
using JetBrains.Annotations;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Communication
{
    /// <summary>
    ///     Validates an equipment that is being edited.
    /// </summary>
    [UsedImplicitly]
    public class EditEquipmentValidator : CreateEquipmentValidator<EditEquipmentDto>
    {
        public EditEquipmentValidator(IMediator mediator) : base(mediator)
        {
            // Each id rule goes to the shared check with the mediator and the table it must match.
            SharedValidators.IdExistsInTable(RuleFor(s => s.ModemVesselId), mediator, new ModemVesselTable());
            SharedValidators.IdExistsInTable(RuleFor(s => s.EquipmentId), mediator, new EquipmentTable());
        }
    }
}
