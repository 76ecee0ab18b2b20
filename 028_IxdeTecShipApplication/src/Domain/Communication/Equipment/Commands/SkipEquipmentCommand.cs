using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

/// <summary>Sets CVC_SKIP of a carrier configuration.</summary>
public class SkipEquipmentCommand : IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public int Skip { get; set; }
}
