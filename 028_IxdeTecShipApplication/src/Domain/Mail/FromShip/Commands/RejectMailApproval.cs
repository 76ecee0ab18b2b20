using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;

public class RejectApprovalQuery : IRequest<int>
{
    /// <summary>
    /// Defaults to an empty array and empty string, so the properties are never null when left
    /// unset.
    /// </summary>
    public long[] MailIds { get; set; } = [];
    public string RejectorMail { get; set; } = string.Empty;
    public long ShipId { get; set; }
}

/// <summary>
/// Carries only the mail ids and has no rejector or vessel, unlike RejectApprovalQuery.
/// </summary>
public class RejectPending : IRequest<int>
{
    public long[] MailIds { get; set; } = [];
}

public class RejectApprovalQueryHandler(DbConnection dbConnection, ILogger<RejectApprovalQueryHandler> logger)
    : BaseHandler(dbConnection), IRequestHandler<RejectApprovalQuery, int>
{
    /// <summary>
    /// Only mails of this vessel that still wait for approval (status 14) are rejected; the count
    /// of rejected mails is returned.
    /// </summary>
    public async Task<int> Handle(RejectApprovalQuery command, CancellationToken cancellationToken)
    {
        var query = @"UPDATE DV_OUTBOUNDMAIL obm SET obm.OBM_STATUS = :Rejected
                      WHERE obm.OBM_OUTBOUNDMAILID IN :MailIds AND obm.OBM_STATUS = 14 AND obm.VES_VESSELID = :ShipId";
        var rejected = await _dbConnection.ExecuteAsync(query,
            new { command.MailIds, command.ShipId, Rejected = RejectPendingHandler.RejectedStatus });
        logger.LogInformation("{Count} outbound mail(s) awaiting approval rejected by {Rejector}", rejected, command.RejectorMail);
        return rejected;
    }
}

public class RejectPendingHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<RejectPending, int>
{
    /// <summary>The status of an outbound mail that is not to be sent (the known ones: 1 and 7 pending, 3 sent, 14 needs approval).</summary>
    public const int RejectedStatus = 15;

    /// <summary>
    /// Only mails still waiting to be sent (status 1 or 7, as the pending list shows them) are
    /// rejected; the count of rejected mails is returned.
    /// </summary>
    public Task<int> Handle(RejectPending command, CancellationToken cancellationToken)
    {
        var query = @"UPDATE DV_OUTBOUNDMAIL obm SET obm.OBM_STATUS = :Rejected
                      WHERE obm.OBM_OUTBOUNDMAILID IN :MailIds AND obm.OBM_STATUS IN (1,7)";
        return _dbConnection.ExecuteAsync(query, new { command.MailIds, Rejected = RejectedStatus });
    }
}
