/*
 * Signs the current user out of the "Cookies" authentication scheme using the HttpContext carried
 * on the command, then reports success.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;

namespace IxdeTec.Ship.Application.Domain.Login.Queries;

public class LogoutHandler(
    DbConnection dbConnection
    ) : BaseHandler(dbConnection), IRequestHandler<LogoutCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(LogoutCommand command, CancellationToken cancellationToken)
    {
        // Callers must set HttpContext on the command before sending it, because the sign-out runs
        // against that context.
        await command.HttpContext.SignOutAsync("Cookies");

        return ErrorResult.Success();
    }
}

public class LogoutCommand : IRequest<ErrorResult>
{
    /// <summary>
    /// Init-only and nullable, so the sender supplies the context when it creates the command.
    /// </summary>
    public HttpContext? HttpContext { get; init; }
}
