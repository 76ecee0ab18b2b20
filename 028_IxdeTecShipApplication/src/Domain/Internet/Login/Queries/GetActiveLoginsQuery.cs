/*
 * Exposes the active-login listing as a MediatR request: GetActiveLoginsHandler inherits
 * LoginHandler and forwards UserId to GetActiveLogins, so a null UserId lists every logged-on
 * session and a value limits the list to that user. GetAllowedLoginGatewaysQuery carries a UserDto
 * and expects gateway rows back.
 */
using IxdeTec.Ship.Application.Dtos;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Dtos.Login;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries
{
    public class GetActiveLoginsQuery : IRequest<IEnumerable<InternetLoginDto>>
    {
        public long? UserId { get; set; }
    }

    public class GetActiveLoginsHandler : LoginHandler, IRequestHandler<GetActiveLoginsQuery, IEnumerable<InternetLoginDto>>
    {
        public GetActiveLoginsHandler(DbConnection dbConnection) : base(dbConnection)
        { }

        public Task<IEnumerable<InternetLoginDto>> Handle(GetActiveLoginsQuery query, CancellationToken cancellationToken)
            => GetActiveLogins(query.UserId);
    }

    public class GetAllowedLoginGatewaysQuery : IRequest<IEnumerable<InternetAllowedGatewayDto>>
    {
        public UserDto User { get; set; }
    }
}
