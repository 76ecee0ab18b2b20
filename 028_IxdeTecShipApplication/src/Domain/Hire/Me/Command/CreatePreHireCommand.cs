/*
 * Command asking for a hire for a user over a date range; it returns the hire or an error.
 */
using IxdeTec.Ship.Application.Dtos.Hire;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public class CreatePreHireCommand : IRequest<(HireDto? hire, ErrorResult? Error)>
{
    public long UserId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}
