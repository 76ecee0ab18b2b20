/*
 * Asks to overwrite the access grant with this id with the given folder, grantee and rights.
 */
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder.Commands;

public class EditImapFolderAccessCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public CreateImapFolderAccessDto ImapFolderAccess { get; set; }
}
