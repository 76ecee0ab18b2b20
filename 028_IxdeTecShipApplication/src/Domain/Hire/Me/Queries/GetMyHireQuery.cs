/*
 * Request for the hire of the user given by UserId.
 */
using IxdeTec.Ship.Application.Dtos.Hire;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Queries;

public class GetMyHireQuery : IRequest<HireDto>
{
    public long UserId { get; set; }
}
