using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Commands;

/// <summary>Opens Internet access for a crew member's IP address; gives the login id.</summary>
public class InternetLoginCommand : IRequest<(long?, ErrorResult)>
{
    public long UserId { get; set; }
    public string IpAddress { get; set; }
    public long? CarrierVesselId { get; set; }
    public long? ThrottleBitsPerSec { get; set; }
}
