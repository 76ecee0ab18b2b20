/*
 * Empty request for the combined to-ship and from-ship job list.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer;
using MediatR;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.Queries
{
    public class GetFileTransferJobsQuery : IRequest<IEnumerable<FileTransferJobDto>>
    {
    }
}
