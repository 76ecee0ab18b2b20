/*
 * Builds an HTML notice for a message that was too large to send and returns it to the original
 * sender through on-ship delivery. The handler assembles the body from the message details, the
 * failed recipients and one table row per permission carrier. It then passes the body to
 * SenderNotification, which wraps it in a MIME message and writes that to a temporary file.
 * SenderNotification describes the file as a new pending mail, sends DistributeMailOnShip through
 * the mediator and deletes the file afterwards.
 */
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Utils;
using System.Text;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

/// <summary>
/// Carries the oversized mail, the account that receives the notice, the recipient addresses that
/// failed and the carriers whose limits are listed in the notice.
/// </summary>
public record DistributeUndeliverableMailCommand(PendingMailEntity PendingMail, AccountWithMailDeliveryOption Account, IEnumerable<string> AccountsNotOnShip, IEnumerable<PermissionCarrierEntity> PermissionCarriers) : IRequest;

public class DistributeUndeliverableMailCommandHandler : IRequestHandler<DistributeUndeliverableMailCommand>
{
    private readonly IMediator _mediator;
    private readonly ILogger<DistributeUndeliverableMailCommand> _logger;

    public DistributeUndeliverableMailCommandHandler(IMediator mediator, ILogger<DistributeUndeliverableMailCommand> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task Handle(DistributeUndeliverableMailCommand request, CancellationToken cancellationToken)
    {
        // The $$ raw string takes interpolation holes only in double braces. Every text value is
        // HTML-encoded, but the size is printed as is. The failed addresses are joined with ", "
        // into a single list item, so an empty sequence gives one empty item.
        StringBuilder htmlBody = new($$"""
            <html>
            <body>
            <p>A message that you sent was larger than permitted for transfer via the ship's external communication systems.</p>
            <p>Message details:</p>
            <ul>
                <li>To: {{System.Net.WebUtility.HtmlEncode(request.PendingMail.To)}}</li>
                <li>Subject: {{System.Net.WebUtility.HtmlEncode(request.PendingMail.Subject)}}</li>
            </ul>
            <p>Delivery to the following recipient(s) failed:</p>
            <ul>
                <li>{{System.Net.WebUtility.HtmlEncode(string.Join(", ", request.AccountsNotOnShip))}}</li>
            </ul>
            <p>The size of your message was {{request.PendingMail.Size}}. The maximum size of each message that you can send via the ship's external communication systems is:</p>
            <table border="1" style="border-collapse: collapse; width: 100%;">
            <thead style="background-color: #f2f2f2;">
                <tr>
                    <th style="padding: 8px; text-align: left;">Email Priority</th>
                    <th style="padding: 8px; text-align: left;">Low</th>
                    <th style="padding: 8px; text-align: left;">Normal</th>
                    <th style="padding: 8px; text-align: left;">High</th>
                </tr>
            </thead>
            <tbody>
            """);
        // Each carrier adds one row of its name and three price values. With no carriers, the
        // table keeps its header and has an empty body.
        foreach (var pc in request.PermissionCarriers)
        {
            htmlBody.AppendLine($"""
                <tr>
                    <td style="padding: 8px; text-align: left;">{System.Net.WebUtility.HtmlEncode(pc.Name)}</td>
                    <td style="padding: 8px; text-align: left;">{pc.LowPrice}</td>
                    <td style="padding: 8px; text-align: left;">{pc.NormalPrice}</td>
                    <td style="padding: 8px; text-align: left;">{pc.HighPrice}</td>
                </tr>
                """);
        }
        // Closes the tbody, table, body and html tags that the opening literal leaves open.
        htmlBody.AppendLine("</tbody>");
        htmlBody.AppendLine("</table>");
        htmlBody.AppendLine("</body>");
        htmlBody.AppendLine("</html>");

        _logger.LogInformation("Sending undeliverable mail to {Recipient}", request.Account.Email);
        // The notice subject is the original subject prefixed with "Undeliverable: ".
        await SenderNotification.DistributeAsync(_mediator, _logger, request.PendingMail, request.Account, $"Undeliverable: {request.PendingMail.Subject}", htmlBody.ToString(), cancellationToken);
    }
}
/// <summary>
/// Shared helper that sends a generated HTML notice back to the sender of an existing pending mail,
/// as a new pending mail for one account.
/// </summary>
public static class SenderNotification
{
    public static async Task DistributeAsync(
        IMediator mediator,
        ILogger logger,
        PendingMailEntity originalMail,
        AccountWithMailDeliveryOption account,
        string subject,
        string htmlBody,
        CancellationToken cancellationToken)
    {
        // MailboxAddress.Parse throws on an address it cannot parse, and it does so before any
        // temporary file is made.
        var mailboxAddress = MailboxAddress.Parse(originalMail.From);
        var mimeMessage = new MimeMessage();
        mimeMessage.From.Add(mailboxAddress);
        // The sender is both author and recipient, so the notice lands in the sender's own
        // mailbox.
        mimeMessage.To.Add(mailboxAddress);
        mimeMessage.Subject = subject;
        // The generated Message-Id is also stored on the entity as MimeMessageId, so the stored
        // record matches the written file.
        mimeMessage.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        mimeMessage.Date = DateTimeOffset.UtcNow;
        // The "R" format writes the timestamp in RFC 1123 form.
        mimeMessage.Headers.Add(HeaderId.XMailer, $$"""with garrato; {{DateTime.UtcNow:R}}""");
        mimeMessage.Body = new BodyBuilder()
        {
            HtmlBody = htmlBody
        }.ToMessageBody();

        var tempFilePath = Utils.GetNewTempMessageFilename();
        try
        {
            await mimeMessage.WriteToAsync(tempFilePath, cancellationToken);
            var pendingMail = new PendingMailEntity
            {
                From = originalMail.From,
                To = originalMail.From,
                Subject = subject,
                Filename = tempFilePath,
                Size = new FileInfo(tempFilePath).Length,
                MimeMessageId = mimeMessage.MessageId,
                UserId = account.Id,
                GarratoMailId = originalMail.GarratoMailId,
                ShipId = originalMail.ShipId,
            };

            // The collection expression makes a one-element recipient list that holds only this
            // account.
            await mediator.Send(new DistributeMailOnShip(pendingMail, [account]), cancellationToken);
        }
        finally
        {
            // Runs whether the send returns or throws, so the file exists only while that call
            // runs.
            Utils.TryDeleteFile(tempFilePath, logger);
        }
    }
}
