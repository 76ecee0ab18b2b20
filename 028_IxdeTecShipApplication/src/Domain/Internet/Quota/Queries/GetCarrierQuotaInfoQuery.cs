using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

/// <summary>
/// Returns either the quota for one carrier or an error result in the second tuple member.
/// </summary>
public class GetCarrierQuotaInfoQuery : IRequest<(QuotaCarrierDto?, ErrorResult)>
{
    public long? CarrierId { get; set; }
    public string? IpAddress { get; set; }
    public UserDto User { get; set; }
}
