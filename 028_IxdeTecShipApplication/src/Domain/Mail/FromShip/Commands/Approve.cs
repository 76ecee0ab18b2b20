/*
 * Sets the status of a batch of outbound mails to 7 and returns the number of updated rows.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;

public class ApproveQuery : IRequest<int>
{
    public long[] MailIds { get; set; }
}

public class ApproveQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<ApproveQuery, int>
{
    public Task<int> Handle(ApproveQuery command, CancellationToken cancellationToken)
    {
        // Rows are matched only by id, whatever their current status; Dapper expands the array
        // into the IN list.
        var query = @"UPDATE DV_OUTBOUNDMAIL obm SET obm.OBM_STATUS = 7 WHERE obm.OBM_OUTBOUNDMAILID IN :MailIds";
        return _dbConnection.ExecuteAsync(query, new { command.MailIds });
    }
}
