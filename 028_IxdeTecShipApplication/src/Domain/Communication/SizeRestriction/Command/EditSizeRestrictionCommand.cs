/*
 * MediatR command and handler that apply per-permission size limits to DV_PERMISSIONCARRIER.
 * Handle turns a row-count mismatch from EditSizeQuery into a 500 ErrorResult.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Communication.SizeRestriction.Command;

public class EditSizeRestrictionCommand : IRequest<ErrorResult>
{
    public IEnumerable<EditSizePermissionDto> editSizePermission { get; set; }
}

public class EditSizeRestrictionHandler : BaseHandler,
    IRequestHandler<EditSizeRestrictionCommand, ErrorResult>
{
    public EditSizeRestrictionHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(EditSizeRestrictionCommand command, CancellationToken cancellationToken)
    {
        if (!await EditSizeQuery(command.editSizePermission))
        {
            return ErrorResult.Failure(HttpStatusCode.InternalServerError, "Could not update size restriction");
        }

        return ErrorResult.Success();
    }

    /// <summary>
    /// Passing an enumerable as the parameter makes Dapper run the UPDATE once per DTO and sum the
    /// affected rows. Each DTO supplies Send, Receive and PermissionId. Send sets all three
    /// outbound priority limits, and Receive sets all three to-ship limits.
    /// </summary>
    private async Task<bool> EditSizeQuery(IEnumerable<EditSizePermissionDto> permissions)
    {
        var sql = @"UPDATE DV_PERMISSIONCARRIER pec
                        SET pec.PEC_LOWPRISIZE = :Send,
                            pec.PEC_NORMALPRISIZE = :Send,
                            pec.PEC_HIGHPRISIZE = :Send,
                            pec.PEC_LOWPRISIZETOSHIP = :Receive,
                            pec.PEC_NORMALPRISIZETOSHIP = :Receive,
                            pec.PEC_HIGHPRISIZETOSHIP = :Receive
                        WHERE pec.PEC_PERMISSIONID = :PermissionId";

        var rowCount = await _dbConnection.ExecuteAsync(sql, permissions);
        // For example, with three DTOs where one PermissionId matches no row, the count is 2
        // against 3, so the method returns false. The updates that did match have already run by
        // then.
        return rowCount == permissions.Count();
    }
}
