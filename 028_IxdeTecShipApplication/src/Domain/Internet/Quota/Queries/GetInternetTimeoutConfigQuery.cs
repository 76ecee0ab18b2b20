/*
 * A request for a user whose answer is a flag together with an ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

public class GetInternetTimeoutConfigQuery : IRequest<(bool, ErrorResult)>
{
    public long UserId { get; set; }
}
