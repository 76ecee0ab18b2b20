using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Commands;

public class EditNetworkControlIsEnabledCommand : IRequest<ErrorResult>
{
    public bool Enable { get; set; }
}
