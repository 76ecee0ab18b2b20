using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder.Queries;

/// <summary>A folder by its id, or by the id of an access granted on it.</summary>
public class GetImapFolderQuery : IRequest<ImapFolderDto>
{
    public long? FolderId { get; set; }
    public long? FolderAccessId { get; set; }
}
