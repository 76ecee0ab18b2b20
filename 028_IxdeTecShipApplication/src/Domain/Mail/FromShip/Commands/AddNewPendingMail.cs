/*
 * Records an incoming mail from the ship as a pending mail for the account that sent it. The
 * handler parses the From header and asks the mediator for the matching account through
 * GetAccountFromEmailAddress. It stops with an exception when no account is found. Otherwise it
 * inserts one DV_PENDINGMAIL row with status 0, the vessel id from the base handler and the
 * current UTC time.
 */
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using MimeKit;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;

public record AddNewPendingMail : IRequest
{
    public string To { get; init; }
    public string? CC { get; init; }
    public string? Bcc { get; init; }
    public string From { get; init; }
    public string Subject { get; init; }
    public long Size { get; init; }
    public string Filename { get; init; }
    public string MailId { get; init; }
    /// <summary>
    /// This is the only required member; the other members can still be left null by an initializer
    /// even though their types are non-nullable, and they then go into the insert as null.
    /// </summary>
    required public string GarratoMailId { get; init; }
}

public class AddNewPendingMailHandler(DbConnection dbConnection, IMediator mediator)
    : BaseHandler(dbConnection), IRequestHandler<AddNewPendingMail>
{
    private readonly IMediator _mediator = mediator;

    public async Task Handle(AddNewPendingMail request, CancellationToken cancellationToken)
    {
        // MailboxAddress.Parse accepts a full header such as a display name with an address in
        // angle brackets and keeps only the bare address for the lookup; unparsable input throws
        // before any database work.
        var senderAddress = MimeKit.MailboxAddress.Parse(request.From);
        var userIdQuery = new GetAccountFromEmailAddress(senderAddress.Address);
        var userId = await _mediator.Send(userIdQuery);
        // An unknown sender aborts the command, so no row is written for it.
        if (userId == null) throw new Exception("Invalid user");

        // The key comes from DV_PENDINGMAIL_SEQ.nextval inside the statement, so the caller
        // supplies no id.
        string query = """

            INSERT INTO DV_PENDINGMAIL (
                PEM_PENDINGMAILID,
                VES_VESSELID,
                USR_USERID,
                PEM_FROM,
                PEM_TO,
                PEM_CC,
                PEM_BCC,
                PEM_SUBJECT,
                PEM_TIME,
                PEM_SIZE,
                PEM_STATUS,
                PEM_FILENAME,
                PEM_DUALOGMAILID,
                PEM_MIMEMESSAGEID
            ) VALUES (
                DV_PENDINGMAIL_SEQ.nextval,
                :ShipId,
                :UserId,
                :MailFrom,
                :MailTo,
                :MailCC,
                :MailBcc,
                :Subject,
                :UtcNow,
                :FileSize,
                :Status,
                :Filename,
                :GarratoMailId,
                :MailId
            )
            """;

        // PEM_FROM stores the raw From string as received, not the parsed address used for the
        // account lookup.
        await _dbConnection.ExecuteAsync(query, new
        {
            UserId = userId.Value,
            ShipId = await GetVesselId(),
            MailTo = request.To,
            MailCC = request.CC,
            MailBcc = request.Bcc,
            MailFrom = request.From,
            Subject = request.Subject,
            FileSize = request.Size,
            Status = 0,
            Filename = request.Filename,
            MailId = request.MailId,
            GarratoMailId = request.GarratoMailId,
            UtcNow = DateTime.UtcNow,
        });
    }
}
