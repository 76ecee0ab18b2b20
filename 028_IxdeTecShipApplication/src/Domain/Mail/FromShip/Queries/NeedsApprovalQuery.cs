/*
 * Lists the outbound mails whose status is 14 through the pending-mail query shared by
 * MailHandler.
 */
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;

public class NeedsApprovalQuery : IRequest<IEnumerable<PendingMailDto>>
{
}

public class NeedsApprovalQueryHandler : MailHandler, IRequestHandler<NeedsApprovalQuery, IEnumerable<PendingMailDto>>
{
    public NeedsApprovalQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<PendingMailDto>> Handle(NeedsApprovalQuery query, CancellationToken cancellationToken)
    {
        // Passes no parameters, so the list covers every user.
        return GetPendingMailsWhere("WHERE do.OBM_STATUS = 14");
    }
}
