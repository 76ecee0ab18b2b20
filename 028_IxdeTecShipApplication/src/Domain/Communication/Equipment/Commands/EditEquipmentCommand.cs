using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

/// <summary>
/// Updates equipment details for one carrier configuration; Equipment is expected to be set by the
/// caller.
/// </summary>
public class EditEquipmentCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public EditEquipmentDto Equipment { get; set; } = null!;
}
