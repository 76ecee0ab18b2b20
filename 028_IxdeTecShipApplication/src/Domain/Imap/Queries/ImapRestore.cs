/*
 * Asks the backup service to restore from the archive at ArchivePath.
 */
using IxdeTec.Ship.Application.Dtos.Imap;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class ImapRestore : IRequest<(ImapResponseDto, ErrorResult)>
{
    public string ArchivePath { get; set; }
}
