/*
 * Validates a request that grants folder access. It checks the folder id, the user id and the user
 * group id, each against its own table, using the injected mediator and the shared IdExistsInTable
 * rule.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Imap.Folder;

public class CreateImapFolderAccessValidator : AbstractValidator<CreateImapFolderAccessDto>
{
    public CreateImapFolderAccessValidator(IMediator mediator)
    {
        RuleFor(x => x.FolderId)
            .IdExistsInTable(mediator, new ImapFolderTable());
        
        RuleFor(x => x.UserId)
            .IdExistsInTable(mediator, new UserTable());
        
        // User and group ids are separate rules, so a failure in one is reported without stopping
        // the other.
        RuleFor(x => x.UserGroupId)
            .IdExistsInTable(mediator, new UserGroupTable());
    }
}
