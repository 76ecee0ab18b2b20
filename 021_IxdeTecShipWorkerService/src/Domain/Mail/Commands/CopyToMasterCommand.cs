/*
 * Sends a copy of a pending mail, with a prefixed subject, to the master mailbox configured for
 * the sending address. The handler fetches the settings through the mediator and writes the
 * changed message to a temp file. It then wraps that file in a new PendingMailEntity, pairs it
 * with an account built from the same settings, and hands both to DistributeMailOnShip. The temp
 * file is deleted afterwards even if loading, writing or distribution throws.
 */
using IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using MediatR;
using MimeKit;
using System.Linq;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record CopyToMasterCommand(string FromAddress, IEnumerable<string> recipients, PendingMailEntity PendingMail) : IRequest;

public class CopyToMasterCommandHandler(IMediator _mediator, ILogger<CopyToMasterCommand> _logger) : IRequestHandler<CopyToMasterCommand>
{
    public async Task Handle(CopyToMasterCommand request, CancellationToken cancellationToken)
    {

        var mailCopiesSettings = await _mediator.Send(new GetMailCopiesSettings(request.FromAddress), cancellationToken);

        // If the settings are null or the flag is off, the handler ends without doing anything.
        if (mailCopiesSettings?.Enabled ?? false)
        {
            // This comparison and the recipient check below lower both sides, so case differences
            // never matter; a mail sent by the master itself gets no copy.
            if (request.FromAddress.ToLower() != mailCopiesSettings.Email.ToLower())
            {
                bool copyToMaster = request.recipients.Any(x => x.ToLower() == mailCopiesSettings.Email.ToLower());

                // If the master is already one of the recipients, no extra copy is made.
                if (copyToMaster is false)
                {
                    var mailFilename = Utils.GetNewTempMessageFilename();
                    try
                    {
                        // With prefix "[COPY]" and subject "Report" the new subject is "[COPY]
                        // Report"; the same string goes into the MIME header and into the entity.
                        var newSubject = $"{mailCopiesSettings.SubjectPrefix} {request.PendingMail.Subject}";

                        var msg = await MimeMessage.LoadAsync(request.PendingMail.Filename, cancellationToken);
                        msg.Subject = newSubject;

                        await using (FileStream mailFileStream = File.Create(mailFilename))
                        {
                            await msg.WriteToAsync(mailFileStream, cancellationToken);
                        }

                        var fileInfoCopyToMaster = new FileInfo(mailFilename);
                        // Both From and To take the original sender, and UserId ties the copy to
                        // the master; the message, mail and ship identifiers are carried over from
                        // the original.
                        var copyToMasterMail = new PendingMailEntity()
                        {
                            From = request.PendingMail.From,
                            To = request.PendingMail.From,
                            Subject = newSubject,
                            Filename = mailFilename,
                            Size = fileInfoCopyToMaster.Length,
                            MimeMessageId = request.PendingMail.MimeMessageId,
                            UserId = mailCopiesSettings.RecipientId,
                            GarratoMailId = request.PendingMail.GarratoMailId,
                            ShipId = request.PendingMail.ShipId
                        };

                        var masterAccount = new AccountWithMailDeliveryOption()
                        {
                            Id = mailCopiesSettings.RecipientId,
                            Email = mailCopiesSettings.Email,
                            ImapEnabled = mailCopiesSettings.ImapEnabled,
                            Pop3Enabled = mailCopiesSettings.Pop3Enabled,
                            SmtpRelayEnabled = mailCopiesSettings.SmtpRelayEnabled,
                            UsePublicImap = mailCopiesSettings.UsePublicImap,
                            IgnorePublicImap = mailCopiesSettings.IgnorePublicImap,
                            IsShipUser = mailCopiesSettings.IsShipUser
                        };


                        _logger.LogInformation("Sending copy to master with subject {CopyToMasterSubject}", newSubject);

                        await _mediator.Send(new DistributeMailOnShip(copyToMasterMail, [masterAccount]), cancellationToken);
                    }
                    finally
                    {
                        // This runs after DistributeMailOnShip returns or throws, so the temp file
                        // exists only for the length of that call.
                        File.Delete(mailFilename);
                    }
                }
            }
        }
    }
}
