using Dapper;
using MediatR;
using System.Data.Common;

// ReSharper disable InconsistentNaming

namespace IxdeTec.Ship.Worker.Service.Domain.RoleAppPassword;

public record DisableExpiredRoleAppPasswords : IRequest;
public class DisableExpiredRoleAppPasswordsHandler : IRequestHandler<DisableExpiredRoleAppPasswords>
{
  private readonly DbConnection _dbConnection;

  public DisableExpiredRoleAppPasswordsHandler(DbConnection dbConnection)
  {
    _dbConnection = dbConnection;
  }

  public async Task Handle(DisableExpiredRoleAppPasswords request, CancellationToken cancellationToken)
  {
    // Marks deleted every role app password not yet deleted whose creator has no hire period
    // covering today's UTC date; one already deleted keeps its deletion time. The TO_CHAR/to_date
    // pair removes the time part, so the first and last hire days count as covered.
    var query = @"UPDATE DV_ROLEAPPPASSWORD dr 
SET dr.RAP_DELETED_AT = :UtcNow
WHERE USR_USERID_CREATOR NOT IN (
	SELECT hir.USR_USERID
	FROM DV_HIRE hir
	WHERE 
	    to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir.hir_from
	    AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir.hir_to
)
AND dr.RAP_DELETED_AT IS NULL";

    await _dbConnection.ExecuteAsync(query, new { UtcNow = DateTime.UtcNow });
  }
}
