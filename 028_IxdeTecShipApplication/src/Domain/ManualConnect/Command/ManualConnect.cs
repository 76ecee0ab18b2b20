/*
 * Request to connect manually for a user with a chosen method, mail ids and carrier vessel; its
 * answer is a success flag with an optional ErrorResult.
 */
using MediatR;
using IxdeTec.Ship.Application.Dtos.ManualConnect;

namespace IxdeTec.Ship.Application.Domain.ManualConnect.Command;

public class ManualConnect: IRequest<(bool Success, ErrorResult? Error)>
{
    public long UserId { get; set; }
    public Method Method { get; set; }
    public IEnumerable<long> MailIds { get; set; }
    public long CarrierVesselId { get; set; }
    public string? CarrierName { get; set; }
}
