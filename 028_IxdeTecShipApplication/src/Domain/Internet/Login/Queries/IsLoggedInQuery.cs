/*
 * A query and its handler that pass GetLogin a condition for logged-on rows from one IP address
 * for one user.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

/// <summary>The user's Internet login from an IP address; null when there is none.</summary>
public class IsLoggedInQuery : IRequest<InternetLoginDto>
{
    public long UserId { get; set; }
    public string IpAddress { get; set; }
}

public class IsLoggedInHandler(DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<IsLoggedInQuery, InternetLoginDto>
{
    /// <summary>
    /// A login by another user from the same IP gives null here, unlike IsSomeoneLoggedInQuery.
    /// </summary>
    public Task<InternetLoginDto> Handle(IsLoggedInQuery query, CancellationToken cancellationToken)
        => GetLogin("dl.LOG_LOGGEDON = 1 AND dl.LOG_IPADDRESS = :ipAddress AND dl.USR_USERID = :userId",
            new { ipAddress = query.IpAddress, userId = query.UserId });
}
