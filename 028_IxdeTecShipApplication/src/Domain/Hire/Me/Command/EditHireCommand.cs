/*
 * Command changing an existing hire; it carries the hire id, the new data, the new end date, the
 * kind of edit and the acting user.
 */
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Dtos.Hire;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public class EditHireCommand : IRequest<ErrorResult>
{
    public long HireId { get; set; }
    public HireDto HireInfo { get; set; }
    public DateTime ToDate { get; set; }
    public EditType EditType { get; set; }
    public UserDto User { get; set; }
}
