using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

public class GetLoginQuery : IRequest<InternetLoginDto>
{
    public long LoginId { get; set; }
}
