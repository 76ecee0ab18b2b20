/*
 * Validates a request to create a to-ship file transfer configuration by pairing each text field
 * with a length limit from the shared MaxLengthMessage extension. It has an email sender rule and
 * no email body or file mask rules.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Connection;

public class CreateToShipFileTransferConfigurationValidator : AbstractValidator<CreateToShipFileTransferConfigurationDto>
{
    public CreateToShipFileTransferConfigurationValidator(IMediator mediator)
    {
        RuleFor(x => x.Name)
              .MaxLengthMessage(30);

        RuleFor(x => x.Path)
              .MaxLengthMessage(200);

        RuleFor(x => x.BackupPath)
            .MaxLengthMessage(200);

        RuleFor(x => x.EmailSubject)
            .MaxLengthMessage(200);

        RuleFor(x => x.EmailSender)
            .MaxLengthMessage(100);

        RuleFor(x => x.Username)
            .MaxLengthMessage(100);

        RuleFor(x => x.Password)
            .MaxLengthMessage(100);

        RuleFor(x => x.AccountId)
            .IdExistsInTable(mediator, new UserTable());

        // Both account ids go through the same user-table check, so the notification account is
        // held to the same rule as the owning account.
        RuleFor(x => x.NotificationAccountId)
            .IdExistsInTable(mediator, new UserTable());
    }
}
