using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Dtos;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;

public class RejectApprovalQuery : IRequest<int>
{
    /// <summary>
    /// Defaults to an empty array and empty string, so the properties are never null when left
    /// unset.
    /// </summary>
    public long[] MailIds { get; set; } = [];
    public string RejectorMail { get; set; } = string.Empty;
    public long ShipId { get; set; }
}

/// <summary>
/// Carries only the mail ids and has no rejector or vessel, unlike RejectApprovalQuery.
/// </summary>
public class RejectPending : IRequest<int>
{
    public long[] MailIds { get; set; } = [];
}
