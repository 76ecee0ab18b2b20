/*
 * Finds the logged-on login from an IP address for any user, then loads that user's name and
 * e-mail and returns them together with the login. With no logged-on login the result is null.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Dtos.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

/// <summary>Who is logged on to the Internet from an IP address; null when nobody is.</summary>
public class IsSomeoneLoggedInQuery : IRequest<SomeoneLoggedInDto>
{
    public string IpAddress { get; set; }
}

public class IsSomeoneLoggedInHandler(DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<IsSomeoneLoggedInQuery, SomeoneLoggedInDto>
{
    public async Task<SomeoneLoggedInDto> Handle(IsSomeoneLoggedInQuery query, CancellationToken cancellationToken)
    {
        // No user filter, so this finds whichever user is logged on from the address.
        var login = await GetLogin("dl.LOG_LOGGEDON = 1 AND dl.LOG_IPADDRESS = :ipAddress", new { ipAddress = query.IpAddress });
        if (login == null)
            return null;

        // Dapper's QueryFirstAsync throws when DV_USER has no row for the login's user id.
        var userInfo = await _dbConnection.QueryFirstAsync<UserInfoDto>(
            "SELECT USR_NAME Username, USR_EMAIL Email FROM DV_USER WHERE USR_USERID = :userId", new { userId = login.UserId });
        return new SomeoneLoggedInDto { UserInfo = userInfo, LoginInfo = login };
    }
}
