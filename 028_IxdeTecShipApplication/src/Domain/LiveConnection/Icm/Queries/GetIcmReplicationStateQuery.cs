/*
 * Defines a MediatR request that carries a RecentChanges count, and the record it resolves to,
 * holding to-shore backlog data, the from-shore file count and recently applied changes.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Icm.Queries;

public record GetIcmReplicationStateQuery(int RecentChanges) : IRequest<IcmReplicationStateDto>;

public record IcmReplicationStateDto
{
    public int ToShoreWaiting { get; init; }
    public DateTime? ToShoreOldest { get; init; }
    public int FromShoreFilesWaiting { get; init; }
    /// <summary>
    /// Starts as an empty array, so readers get an empty list rather than null unless an
    /// initializer sets it otherwise.
    /// </summary>
    public IReadOnlyList<IcmAppliedChangeDto> RecentFromShore { get; init; } = Array.Empty<IcmAppliedChangeDto>();
}
