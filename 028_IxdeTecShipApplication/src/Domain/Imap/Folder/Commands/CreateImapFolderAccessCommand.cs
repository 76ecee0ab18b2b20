/*
 * Asks to add one access grant on an IMAP folder; yields its new id or an error.
 */
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder.Commands;

public class CreateImapFolderAccessCommand : IRequest<(long, ErrorResult)>
{
    public CreateImapFolderAccessDto ImapFolderAccess { get; set; }
}
