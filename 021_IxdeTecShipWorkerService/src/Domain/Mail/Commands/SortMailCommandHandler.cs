/*
 * Sorts every pending mail fetched through the mediator: loads its stored MIME file, reads the
 * sender from the Garrato-From header and the recipients from Garrato-Recipients, hands ship-side
 * recipients to on-ship distribution, and routes the rest to approval, outbound sending or an
 * undeliverable notice. Once ship distribution has run, the recipients header in the file is
 * rewritten so it no longer lists ship-side addresses. Each mail runs inside its own logging scope
 * and its own error handling. A mail that keeps failing after the retry window is marked Failed,
 * its sender is notified and its file is deleted.
 */
using System.Linq;
using System.Text;
using MediatR;
using Microsoft.Extensions.Logging;
using MimeKit;
using Serilog.Context;
using IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Infrastructure;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public class SortMailCommandHandler:IRequestHandler<SortMailCommand>
{
    /// <summary>
    /// A failing mail is left for later runs until its Time is older than this. A null Time counts
    /// as TimeSpan.MaxValue, so such a mail is given up on at its first failure.
    /// </summary>
    private static readonly TimeSpan MaxRetryWindow = TimeSpan.FromHours(1);
    private readonly IMediator _mediator;
    private readonly ILogger<SortMailCommand> _logger;

    public SortMailCommandHandler(IMediator mediator, ILogger<SortMailCommand> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }
    
    public async Task Handle(SortMailCommand request, CancellationToken cancellationToken)
    {
        var pendingMails = await _mediator.Send(new GetPendingMails(), cancellationToken);

        foreach (var pendingMail in pendingMails)
        {
            // These properties last only as long as the using blocks, so every log entry written
            // while handling this mail carries them, including those from GiveUpIfStuck.
            using (LogContext.PushProperty("Subject", pendingMail.Subject))
            {
                using (LogContext.PushProperty("PendingMailId", pendingMail.PendingMailId))
                {
                    using (LogContext.PushProperty("MimeMessageId", pendingMail.MimeMessageId))
                    {
                        using (LogContext.PushProperty("From", pendingMail.From))
                        {
                            try
                            {
                                await SortMail(pendingMail, cancellationToken);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Failed to process mail");
                                // The pending record is not deleted on this path, because
                                // DeletePendingMail is reached only at the end of a successful
                                // SortMail.
                                await GiveUpIfStuck(pendingMail, cancellationToken);
                                continue;
                            }
                        }
                    }
                }
            }
        }
    }

    private async Task GiveUpIfStuck(PendingMailEntity pendingMail, CancellationToken cancellationToken)
    {
        // For example, a Time 90 minutes ago gives an age of 90 minutes, which is over 60, so the
        // mail is given up on. An age of 30 minutes returns early.
        var age = pendingMail.Time != null ? DateTime.UtcNow - pendingMail.Time.Value : TimeSpan.MaxValue;
        if (age <= MaxRetryWindow)
        {
            return;
        }

        _logger.LogError(
            "Pending mail {PendingMailId} is {AgeMinutes} minutes old and still failing (> {MaxRetryWindowMinutes} minutes); marking it Failed to stop the reprocessing loop",
            pendingMail.PendingMailId,
            (long)age.TotalMinutes,
            (long)MaxRetryWindow.TotalMinutes);

        // Errors from these steps are caught and logged here so they don't escape into Handle's
        // loop.
        try
        {
            await _mediator.Send(new SetPendingMailStatus(pendingMail.PendingMailId, PendingMailStatus.Failed), cancellationToken);
            await NotifySenderOfFailedMail(pendingMail, cancellationToken);
            Utils.TryDeleteFile(pendingMail.Filename, _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to mark pending mail {PendingMailId} as Failed", pendingMail.PendingMailId);
        }
    }
    
    /// <summary>
    /// Notifies the sender only if its address resolves to an internal account. Errors are logged
    /// and swallowed, so GiveUpIfStuck still goes on to delete the file.
    /// </summary>
    private async Task NotifySenderOfFailedMail(PendingMailEntity pendingMail, CancellationToken cancellationToken)
    {
        try
        {
            var accounts = await _mediator.Send(
                new CheckIfMailCanBeDeliveredInternally([pendingMail.From]),
                cancellationToken);
            var account = accounts.FirstOrDefault();
            if (account != null)
            {
                await _mediator.Send(
                    new DistributeFailedMailNotificationCommand(pendingMail, account),
                    cancellationToken);
            }
            else
            {
                _logger.LogWarning("Not possible to deliver delivery failed notification to sender {Email}", pendingMail.From);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to send delivery failed notification to sender {Email} for pending mail {PendingMailId}",
                pendingMail.From, pendingMail.PendingMailId);
        }
    }

    private async Task SortMail(PendingMailEntity pendingMail, CancellationToken cancellationToken)
    {
        try
        {
            // A missing file throws here and is handled by the filtered catch at the end of this
            // method.
            var mime = await MimeMessage.LoadAsync(pendingMail.Filename, cancellationToken);
            var xFrom = mime.Headers["Garrato-From"];
            var xTo = mime.Headers["Garrato-Recipients"]?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)?.Where(x => x != null)?.Select(x => x.ToLower());

            // Without both headers the mail is marked Failed and its file deleted. The return
            // skips DeletePendingMail, so the record is kept with Failed status.
            if (xFrom == null || xTo == null)
            {
                _logger.LogWarning("Pending mail with subject: {Subject} has no Garrato headers", pendingMail.Subject);
                await _mediator.Send(new SetPendingMailStatus(pendingMail.PendingMailId, PendingMailStatus.Failed), cancellationToken);
                File.Delete(pendingMail.Filename);
                return;
            }

            _logger.LogInformation("Pending mail subject: {Subject}", pendingMail.Subject);
            var accountsOppositeAddress = (await _mediator.Send(new CheckIfMailCanBeDeliveredInternally(xTo), cancellationToken))
                .ToList();
            // Ship-side accounts are ship users, accounts that don't use public IMAP, and accounts
            // that ignore it. Other matched accounts get no ship delivery, and their addresses
            // stay among the remaining recipients.
            var accountsOnShip = accountsOppositeAddress
                .Where(account => account.IsShipUser || (!account.UsePublicImap || account.IgnorePublicImap))
                .ToList();

            await _mediator.Send(new DistributeMailOnShip(pendingMail, accountsOnShip), cancellationToken);
            // The rewrite happens after distribution, so any later handling of this file sees only
            // recipients that were not delivered on ship.
            await OverwriteGarratoRecipientsHeaderInFile(pendingMail.Filename, accountsOnShip);

            // Recipients are matched against each ship account's email and aliases, all
            // lowercased. Except also drops duplicates. For example, recipients a and b with an
            // account whose email is A give b as the only remaining recipient.
            var remainingRecipients = xTo
                .Except(accountsOnShip.SelectMany(x => x.Aliases
                    .Append(x.Email)
                    .Select(a => a.ToLower())));
            if (remainingRecipients.Any())
            {
                // The copy is given the full recipient list, not only the remaining recipients.
                await _mediator.Send(new CopyToMasterCommand(xFrom, xTo, pendingMail), cancellationToken);
                var requireMailApproval = await _mediator.Send(new CheckIfRequireMailApproval(xFrom), cancellationToken);
                if (requireMailApproval)
                {
                    await _mediator.Send(new AddOutboundMail(pendingMail, 14), cancellationToken);
                }
                else
                {
                    var fileInfo = new FileInfo(pendingMail.Filename);
                    var permissionCarriers = await _mediator.Send(new GetPermissionCarriersQuery(xFrom), cancellationToken);
                    var canSendOutbound = false;
                    // The file size in bytes is compared with the price field that matches the
                    // message priority. For example, a 5000-byte Normal mail is sendable if any
                    // carrier has NormalPrice of 5000 or more.
                    switch (mime.Priority)
                    {
                        case MessagePriority.NonUrgent:
                            canSendOutbound = permissionCarriers.Any(x => x.LowPrice >= fileInfo.Length);
                            break;
                        case MessagePriority.Normal:
                            canSendOutbound = permissionCarriers.Any(x => x.NormalPrice >= fileInfo.Length);
                            break;
                        case MessagePriority.Urgent:
                            canSendOutbound = permissionCarriers.Any(x => x.HighPrice >= fileInfo.Length);
                            break;
                    }

                    if (canSendOutbound)
                    {
                        await _mediator.Send(new AddOutboundMail(pendingMail, 7), cancellationToken);
                    }
                    else
                    {
                        // When outbound sending isn't permitted, the sender's internal account is
                        // notified and the file is deleted. If the sender has no internal account,
                        // only a warning is logged and the file stays. In both cases the pending
                        // record is deleted below.
                        var accounts = await _mediator.Send(new CheckIfMailCanBeDeliveredInternally([xFrom]), cancellationToken);
                        var account = accounts.FirstOrDefault();
                        if (account != null)
                        {
                            await _mediator.Send(
                                new DistributeUndeliverableMailCommand(pendingMail, account, remainingRecipients,
                                    permissionCarriers),
                                cancellationToken);
                            _logger.LogInformation(
                                "Deleting {Filename} for pending mail with ID {PendingMailId}",
                                pendingMail.Filename, pendingMail.PendingMailId);
                            File.Delete(pendingMail.Filename);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Not possible to deliver warning message about undeliverable mail to account {Email}",
                                xFrom);
                        }
                    }
                }
            }
            else
            {
                _logger.LogInformation(
                    "Deleting {Filename} for pending mail with ID {PendingMailId}",
                    pendingMail.Filename, pendingMail.PendingMailId);
                File.Delete(pendingMail.Filename);
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            _logger.LogWarning("File not found for pending mail with ID: {PendingMailId}, Filename: {Filename}",
                pendingMail.PendingMailId, pendingMail.Filename);
        }

        _logger.LogInformation("Successfully distributed pending mail with subject: {Subject}", pendingMail.Subject);
        await _mediator.Send(new DeletePendingMail(pendingMail.PendingMailId), cancellationToken);
    }

    /// <summary>
    /// Edits the raw text rather than going through MimeKit. Latin1 maps each byte to one char and
    /// back, so the rest of the file is written back unchanged.
    /// </summary>
    private async Task OverwriteGarratoRecipientsHeaderInFile(string filename, IEnumerable<AccountWithMailDeliveryOption> accountsOnShip)
    {
        var lines = (await File.ReadAllTextAsync(filename, Encoding.Latin1)).Split('\n').ToList();
        // Only the first line starting with this header, matched case-insensitively, is rewritten.
        // If no line matches, the file is left untouched.
        var headerIndex = lines.FindIndex(line => line.StartsWith("Garrato-Recipients: ", StringComparison.OrdinalIgnoreCase));

        if (headerIndex == -1)
        {
            return;
        }

        var headerLine = lines[headerIndex];

        var value = headerLine["Garrato-Recipients: ".Length..].Trim();
        var recipients = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var emails = accountsOnShip.SelectMany(a => a.Aliases.Append(a.Email)).Select(e => e.Trim().ToLower()).ToArray();
        var filteredRecipients = recipients.Select(x => x.ToLower()).Except(emails).ToArray();
        
        // A trailing carriage return is restored so that CRLF line endings survive the split on
        // '\n' and the join below.
        lines[headerIndex] = "Garrato-Recipients: " + string.Join(",", filteredRecipients) + (headerLine.EndsWith('\r') ? "\r" : "");

        await File.WriteAllTextAsync(filename, string.Join('\n', lines), Encoding.Latin1);
    }
}
