/*
 * Records an approver's response on a pre-hire with one UPDATE that writes the approver id and the
 * chosen action into its row. The handler returns BadRequest unless exactly one row changed.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;

public class RespondHireCommand : IRequest<ErrorResult>
{
    public long HireId { get; set; }
    public long ApproverId { get; set; }
    public RespondAction Action { get; set; }
}

public class RespondHireHandler : BaseHandler, IRequestHandler<RespondHireCommand, ErrorResult>
{
    public RespondHireHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(RespondHireCommand command, CancellationToken cancellationToken)
    {
        if (!await UpdateHire(command.HireId, command.ApproverId, command.Action))
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not update hire");
        }

        return ErrorResult.Success();
    }

    private async Task<bool> UpdateHire(long hireId, long approverId, RespondAction action)
    {
        // Dapper binds the RespondAction enum as its underlying integer. GetNextHireHandler picks
        // only pre-hires whose PHI_APPROVESTATUS is 0, so any action with another value removes
        // the pre-hire from that list.
        string sql = @"UPDATE DV_PREHIRE
                        SET USR_USERID_APPROVER = :approverId,
                            PHI_APPROVESTATUS = :action
                        WHERE PHI_PREHIREID = :hireId";

        return await _dbConnection.ExecuteAsync(sql, new 
            {hireId = hireId, approverId = approverId, action = action}) == 1;
    }
}
