using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

public class GetLoginQuery : IRequest<InternetLoginDto>
{
    public long LoginId { get; set; }
}

/// <summary>One Internet login by its id, logged on or not; null when there is none.</summary>
public class GetLoginHandler(DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<GetLoginQuery, InternetLoginDto>
{
    public Task<InternetLoginDto> Handle(GetLoginQuery query, CancellationToken cancellationToken)
        => GetLogin("dl.LOG_LOGINID = :loginId", new { loginId = query.LoginId });
}
