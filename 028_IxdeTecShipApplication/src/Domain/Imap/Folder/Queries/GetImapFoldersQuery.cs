/*
 * Asks for every folder a user owns, each with its grants.
 */
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder.Queries;

public class GetImapFoldersQuery : IRequest<IEnumerable<ImapFolderDto>>
{
    public long UserId { get; set; }
}
