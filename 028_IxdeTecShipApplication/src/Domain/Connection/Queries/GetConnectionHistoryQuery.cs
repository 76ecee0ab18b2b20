/*
 * Request for one page of connection history: a start-time window plus Offset and MaxSize paging.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetConnectionHistoryQuery : IRequest<IEnumerable<ConnectionHistoryDto>>
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public int Offset { get; set; }
    public int MaxSize { get; set; }
}
