/*
 * Validates a request to create a from-ship file transfer configuration. Each text field gets its
 * own length limit through the shared MaxLengthMessage extension, and the account id is checked
 * against the user table with the injected mediator. FluentValidation runs each rule declared in
 * the constructor on every instance it validates.
 */
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using FluentValidation;
using MediatR;

namespace IxdeTec.Ship.API.Validators.Connection;

public class CreateFromShipFileTransferConfigurationValidator : AbstractValidator<CreateFromShipFileTransferConfigurationDto>
{
    public CreateFromShipFileTransferConfigurationValidator(IMediator mediator)
    {
        RuleFor(x => x.Name)
            .MaxLengthMessage(30);
        
        RuleFor(x => x.Path)
            .MaxLengthMessage(200);
        
        RuleFor(x => x.BackupPath)
            .MaxLengthMessage(200);
 
        RuleFor(x => x.EmailSubject)
            .MaxLengthMessage(200);
 
        RuleFor(x => x.EmailReceiver)
            .MaxLengthMessage(200);
 
        RuleFor(x => x.FileMask)
            .MaxLengthMessage(50);
        
        RuleFor(x => x.EmailBody)
            .MaxLengthMessage(1000);
 
        RuleFor(x => x.Username)
            .MaxLengthMessage(100);
 
        RuleFor(x => x.Password)
            .MaxLengthMessage(100);
        
        // The constructor's mediator is used only here. It is handed, with a new UserTable
        // instance, to the shared IdExistsInTable rule.
        RuleFor(x => x.AccountId)
            .IdExistsInTable(mediator, new UserTable());
    }
}
