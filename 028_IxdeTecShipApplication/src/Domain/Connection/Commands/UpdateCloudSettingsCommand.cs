/*
 * Command carrying the cloud settings that UpdateCloudSettingsCommandHandler writes.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Commands;

public class UpdateCloudSettingsCommand : IRequest<ErrorResult>
{
    public UpdateCloudSettingsDto UpdateCloudSettings { get; set; }
}
