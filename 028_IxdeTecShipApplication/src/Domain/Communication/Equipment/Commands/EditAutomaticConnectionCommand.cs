using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

/// <summary>
/// Turns automatic connection on or off for one carrier configuration.
/// </summary>
public class EditAutomaticConnectionCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public bool Enabled { get; set; }
}
