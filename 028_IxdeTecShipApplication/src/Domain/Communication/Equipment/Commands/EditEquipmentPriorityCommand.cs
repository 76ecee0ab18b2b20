using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class EditEquipmentPriorityCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public PriorityAction Action { get; set; }
    /// <summary>
    /// Defaults to true; setting it false lets a caller that already holds a transaction run this.
    /// </summary>
    public bool UseTransaction { get; set; } = true;
}
