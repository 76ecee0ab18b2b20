/*
 * Reads the SMTP authentication support column from the vessel table and returns it as a bool
 * through one Dapper query on the shared connection.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.Queries
{
    /// <summary>
    /// Retrieves value if SMTP authentication is supported
    /// </summary>
    public record GetSmtpAuthenticationSupportRequest : IRequest<bool>;

    public class GetSmtpAuthenticationSupportHandler : BaseHandler, IRequestHandler<GetSmtpAuthenticationSupportRequest, bool>
    {
        public GetSmtpAuthenticationSupportHandler(DbConnection dbConnection) : base(dbConnection) { }

        public async Task<bool> Handle(GetSmtpAuthenticationSupportRequest request, CancellationToken cancellationToken)
        {

            // There is no WHERE or ORDER BY clause, so the value comes from whichever row the
            // database returns first. If the table is empty, QueryFirstOrDefaultAsync returns
            // default(bool), which is false.
            var sql = @"SELECT dv.ves_smtpauthenticationsupport
              FROM DV_VESSEL dv";

            return await _dbConnection.QueryFirstOrDefaultAsync<bool>(sql);

        }
    }
}
