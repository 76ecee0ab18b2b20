/*
 * Request shape for changing an existing to-ship configuration: the target row's Id plus
 * replacement values in the same DTO used for creation.
 */
using Dapper;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands;

public class EditFileTransferConfigurationCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public CreateToShipFileTransferConfigurationDto FileTransferConfiguration { get; set; }
}
