/*
 * Builds an HTML notice telling the sender that a pending mail could not be delivered and retries
 * have stopped. It then hands the subject and body, with the mediator and logger, to
 * SenderNotification.DistributeAsync for the account.
 */
using System.Net;
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record DistributeFailedMailNotificationCommand(
    PendingMailEntity PendingMail,
    AccountWithMailDeliveryOption Account) : IRequest;

public class DistributeFailedMailNotificationCommandHandler(
    IMediator mediator,
    ILogger<DistributeFailedMailNotificationCommand> logger)
    : IRequestHandler<DistributeFailedMailNotificationCommand>
{
    public async Task Handle(DistributeFailedMailNotificationCommand request, CancellationToken cancellationToken)
    {
        // The subject stays plain text, so the original is appended unencoded: "Report" becomes
        // "Delivery failed: Report".
        var subject = "Delivery failed: " + request.PendingMail.Subject;
        // To and Subject are HTML-encoded so characters such as < or & in the mail show as text
        // rather than being parsed as markup.
        var body =
            $"""
             <html>
             <body>
             <p>A message that you sent could not be delivered because of a processing error on board.</p>
             <p>Message details:</p>
             <ul>
                 <li>To: {WebUtility.HtmlEncode(request.PendingMail.To)}</li>
                 <li>Subject: {WebUtility.HtmlEncode(request.PendingMail.Subject)}</li>
             </ul>
             <p>The system has stopped retrying delivery of this message. Please try sending the message again, and contact support if the problem persists.</p>
             </body>
             </html>
             """;

        logger.LogInformation("Sending delivery failed notification to {Recipient}", request.Account.Email);
        await SenderNotification.DistributeAsync(mediator, logger, request.PendingMail, request.Account, subject,
            body, cancellationToken);
    }
}
