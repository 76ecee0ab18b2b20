/*
 * Confirms an uploaded outbound mail. It looks up the mail through the mediator, deletes its file
 * from disk along with the name stripped of ".mim" or ".dlm", then sets its row to status 3. Any
 * exception is logged as a warning and reported as false.
 */
using IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Transmission.Commands;

public record ConfirmUploadedMailCommand(
    long FileId
    ) : IRequest<bool>;

public class ConfirmUploadedMailHandler(
    DbConnection dbConnection,
    IMediator mediator,
    ILogger<ConfirmUploadedMailHandler> logger
    ) : BaseHandler(dbConnection), IRequestHandler<ConfirmUploadedMailCommand, bool>
{
    private readonly IMediator _mediator = mediator;
    private readonly ILogger<ConfirmUploadedMailHandler> _logger = logger;

    public async Task<bool> Handle(ConfirmUploadedMailCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Confirming upload for mail: {FileId}.", nameof(ConfirmUploadedMailHandler), command.FileId);

        var sql = @"UPDATE DV_OUTBOUNDMAIL do
              SET do.OBM_STATUS = 3
              WHERE do.OBM_OUTBOUNDMAILID = :Id";

        try
        {
            var mail = await _mediator.Send(new GetMailQuery(command.FileId), cancellationToken);

            // Delete files from disk
            File.Delete(mail.Filename);
            // Replace removes every occurrence of the extension, so "a.txt.mim" becomes "a.txt". A
            // name without it is passed unchanged and deleted a second time.
            File.Delete(mail.Filename.Replace(".mim", ""));
            File.Delete(mail.Filename.Replace(".dlm", ""));

            // The status update runs only after all deletions succeed, so a deletion that throws
            // leaves the row unchanged and returns false.
            await _dbConnection.ExecuteAsync(sql, new { Id = command.FileId });

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[{ClassName}] Error during performing operation on database, Message: {ExceptionMessage}", nameof(ConfirmUploadedMailHandler), ex.Message);

            return false;
        }
    }
}
