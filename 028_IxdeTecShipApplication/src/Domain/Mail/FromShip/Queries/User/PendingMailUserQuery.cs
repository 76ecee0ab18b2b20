/*
 * Lists one user's outbound mails that are still in the outbound pipeline, through MailHandler's
 * shared pending-mail query.
 */
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.User;

public class PendingMailUserQuery : IRequest<IEnumerable<PendingMailDto>>
{
    public long UserId { get; set; }
}

public class PendingMailQueryHandler : MailHandler, IRequestHandler<PendingMailUserQuery, IEnumerable<PendingMailDto>>
{
    public PendingMailQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<PendingMailDto>> Handle(PendingMailUserQuery query, CancellationToken cancellationToken)
    {
        // Statuses 1, 7 and 14 are all included, so mails approved with status 7 and mails still
        // awaiting approval appear together.
        var where = @"WHERE do.OBM_STATUS IN (1,7,14)
                                AND do.USR_USERID = :UserId";

        return GetPendingMailsWhere(where, new { query.UserId });
    }
}
