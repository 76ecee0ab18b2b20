/*
 * Works out which carrier to report on, then hands off to the inherited GetQuotaInfo. Lookup
 * failures come back as an ErrorResult instead of throwing.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

public class GetCarrierQuotaInfoQuery : IRequest<(QuotaCarrierDto?, ErrorResult)>
{
    public long? CarrierId { get; set; }
    public string? IpAddress { get; set; }
    public UserDto User { get; set; }
}

/// <summary>
/// The quota terms of one carrier for the user: the carrier asked for, else the one that currently
/// serves IpAddress.
/// </summary>
public class GetCarrierQuotaInfoHandler(DbConnection dbConnection, IMediator mediator) : InternetQuotaHandler(dbConnection),
    IRequestHandler<GetCarrierQuotaInfoQuery, (QuotaCarrierDto?, ErrorResult)>
{
    public async Task<(QuotaCarrierDto?, ErrorResult)> Handle(GetCarrierQuotaInfoQuery query, CancellationToken cancellationToken)
    {
        var carrierId = query.CarrierId;
        // The IP lookup runs only when no CarrierId is given. An error from that lookup is passed
        // on unchanged, and a missing carrier becomes a NotFound failure.
        if (carrierId == null)
        {
            var (carrier, error) = await mediator.Send(new Domain.Carrier.Queries.GetCurrentCarrierQuery { DestinationIp = query.IpAddress }, cancellationToken);
            if (error != null)
                return ErrorResult.Failure<QuotaCarrierDto>(error);
            if (carrier == null)
                return ErrorResult.Failure<QuotaCarrierDto>(System.Net.HttpStatusCode.NotFound, "No carrier serves the IP address");
            carrierId = carrier.Id;
        }

        // User must be set, because its Id selects the user's price item.
        return ErrorResult.Success(await GetQuotaInfo(query.User.Id, carrierId.Value));
    }
}
