using System.Data.Common;
using System.Net;
using System.Net.Mail;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Webmail;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

/// <summary>
/// Webmail is open to an active account with a valid e-mail address that is on hire on this ship
/// (or stationary here) and holds at least read permission for WebMail, as the webmail sign-in
/// (GetWebmailUserService) sees it. Null is access; otherwise the error says why not.
/// </summary>
public class GetWebmailAccessQueryHandler(
    DbConnection dbConnection,
    AutoRegisterService<GetWebmailUserQuery, WebmailUserDto> webmailUserService)
    : BaseHandler(dbConnection), IRequestHandler<GetWebmailAccessQuery, ErrorResult>
{
    public async Task<ErrorResult> Handle(GetWebmailAccessQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT du.USR_EMAIL FROM DV_USER du WHERE du.USR_USERID = :Id AND du.USR_ROWSTATUS = 0";
        var email = await _dbConnection.QueryFirstOrDefaultAsync<string>(sql, new { query.User.Id });

        if (email == null)
        {
            return ErrorResult.Failure(HttpStatusCode.NotFound, "The account does not exist or is not active.");
        }

        if (!MailAddress.TryCreate(email, out _))
        {
            return ErrorResult.Failure(HttpStatusCode.Forbidden, "The account has no valid e-mail address.");
        }

        var user = await webmailUserService.Handle(new GetWebmailUserQuery { Username = email }, cancellationToken);

        if (user == null || !user.Hired)
        {
            return ErrorResult.Failure(HttpStatusCode.Forbidden, "The account is not on hire on this ship.");
        }

        if (user.Permissions.Webmail < PermissionLevel.Read)
        {
            return ErrorResult.Failure(HttpStatusCode.Forbidden, "The account has no webmail permission.");
        }

        return ErrorResult.Success();
    }
}
