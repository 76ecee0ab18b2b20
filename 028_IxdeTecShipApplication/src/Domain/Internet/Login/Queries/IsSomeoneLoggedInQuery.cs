using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

/// <summary>Who is logged on to the Internet from an IP address; null when nobody is.</summary>
public class IsSomeoneLoggedInQuery : IRequest<SomeoneLoggedInDto>
{
    public string IpAddress { get; set; }
}
