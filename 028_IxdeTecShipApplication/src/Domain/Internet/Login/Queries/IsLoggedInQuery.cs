using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

/// <summary>The user's Internet login from an IP address; null when there is none.</summary>
public class IsLoggedInQuery : IRequest<InternetLoginDto>
{
    public long UserId { get; set; }
    public string IpAddress { get; set; }
}
