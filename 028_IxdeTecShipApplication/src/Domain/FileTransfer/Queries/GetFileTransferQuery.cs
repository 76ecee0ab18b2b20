/*
 * FileTransferDays sets the window in days, and FileTransferDirection picks which file table the
 * summary reads.
 */
using IxdeTec.Ship.Application.Dtos.FileTransfer;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.Queries
{
    public class GetFileTransferQuery : IRequest<FileTransferDto>
    {
        public int FileTransferDays { get; set; }
        public FileTransferDirection FileTransferDirection { get; set; }
    }
}
