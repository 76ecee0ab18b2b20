/*
 * Empty request; its handler returns the from-ship configurations not marked deleted.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using MediatR;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Queries
{
    public class GetFileTransferConfigurationsQuery : IRequest<IEnumerable<FromShipFileTransferConfigurationDto>>
    {
    }
}
