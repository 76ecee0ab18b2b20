using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Domain.Hire.Queries;
using IxdeTec.Ship.Application.Domain.Webmail.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

/// <summary>
/// The signed-in account as the web GUI shows it: name and e-mail from the database, whether it is
/// stationary, whether its hires need approval, and its webmail access with the reason when refused.
/// </summary>
public class GetAccountInfoQueryHandler : BaseHandler, IRequestHandler<GetAccountInfoQuery, AccountInfoDto>
{
    private readonly IMediator _mediator;

    public GetAccountInfoQueryHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
    {
        _mediator = mediator;
    }

    public async Task<AccountInfoDto> Handle(GetAccountInfoQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT du.USR_USERID Id, du.USR_NAME Username, du.USR_EMAIL Email
                    FROM DV_USER du
                    WHERE du.USR_USERID = :Id";
        var account = await _dbConnection.QueryFirstOrDefaultAsync<AccountInfoDto>(sql, new { query.User.Id });

        if (account == null)
        {
            return null;
        }

        var webmailError = await _mediator.Send(new GetWebmailAccessQuery { User = query.User }, cancellationToken);

        return account with
        {
            IsStationary = await UserIsStationary(account.Id) == true,
            ApproveHire = await _mediator.Send(new GetUserSigninApprovalQuery { UserId = account.Id }, cancellationToken) == 1,
            WebmailAccess = new WebmailAccess { Access = webmailError == null, Exception = webmailError?.Message }
        };
    }
}
