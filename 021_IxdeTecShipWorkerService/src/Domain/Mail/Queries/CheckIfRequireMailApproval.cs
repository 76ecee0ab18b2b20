/*
 * Decides whether mail from an address needs approval, by reading the approval flags of the groups
 * that its account belongs to, with the account matched by email regardless of case.
 */
using System.Data.Common;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record CheckIfRequireMailApproval(string Email) : IRequest<bool>
{
}

public class CheckIfRequireMailApprovalHandler : IRequestHandler<CheckIfRequireMailApproval, bool>
{
    private readonly DbConnection _dbConnection;

    public CheckIfRequireMailApprovalHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    public async Task<bool> Handle(CheckIfRequireMailApproval request, CancellationToken cancellationToken)
    {
        // MIN gives 1 only if every group needs approval. With no memberships or no matching
        // account, MIN is null and COALESCE yields 1.
        var query = """
                    SELECT COALESCE(MIN(nvl(ug.USG_NEEDSAPPROVAL, 0)), 1)
                    FROM DV_USERGROUPMEMBER du
                    JOIN DV_USERGROUP ug ON du.USG_USERGROUPID = ug.USG_USERGROUPID
                    WHERE du.USR_USERID = (SELECT USR_USERID FROM DV_USER usr WHERE lower(usr.USR_EMAIL) = lower(:Email))
                    """;

        var result = await _dbConnection.ExecuteScalarAsync<int>(query, new
        {
            Email = request.Email
        });
        return result == 1;
    }
}
