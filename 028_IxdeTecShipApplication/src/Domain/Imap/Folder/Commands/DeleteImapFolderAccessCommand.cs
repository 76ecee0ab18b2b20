/*
 * Asks to remove the access grant with this id; yields an error result.
 */
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder.Commands;

public class DeleteImapFolderAccessCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}
