/*
 * Lists outbound mails with status 1 or 7 as PendingMailDto items. The handler only supplies the
 * WHERE clause and returns the task from MailHandler.GetPendingMailsWhere without awaiting it.
 */
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries
{
    public class ListPendingQuery : IRequest<IEnumerable<PendingMailDto>>
    {

    }

    public class ListPendingQueryHandler : MailHandler, IRequestHandler<ListPendingQuery, IEnumerable<PendingMailDto>>
    {
        public ListPendingQueryHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public Task<IEnumerable<PendingMailDto>> Handle(ListPendingQuery query, CancellationToken cancellationToken)
        {
            // Keep this status list in step with CountPendingQuery so that the count and the list
            // agree.
            return GetPendingMailsWhere("WHERE do.OBM_STATUS IN (1,7)");
        }
    }
}
