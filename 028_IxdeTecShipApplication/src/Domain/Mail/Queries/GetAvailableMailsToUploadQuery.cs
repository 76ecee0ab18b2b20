/*
 * Fetches outbound mails whose status is 7 as MailDto items. The handler calls
 * MailHandler.GetMailsWhere with the column expression do.OBM_STATUS as the third argument and
 * true as the fourth.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.Queries
{
    public class GetAvailableMailsToUploadQuery : IRequest<IEnumerable<MailDto>>
    {
    }

    public class GetAvailableMailsToUploadHandler : MailHandler, IRequestHandler<GetAvailableMailsToUploadQuery, IEnumerable<MailDto>>
    {
        public GetAvailableMailsToUploadHandler(DbConnection dbConnection) : base(dbConnection) { }

        public Task<IEnumerable<MailDto>> Handle(GetAvailableMailsToUploadQuery request, CancellationToken cancellationToken)
        {
            // Passing null as the parameter object is possible here because the clause contains no
            // placeholders.
            return this.GetMailsWhere("WHERE do.OBM_STATUS = 7", null, "do.OBM_STATUS", true);
        }
    }
}
