/*
 * Reports whether an active user's stored accepted-terms revision equals the expected revision
 * string.
 */
using MediatR;
using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public record VerifyTermsAndConditionsQuery(long UserId, string ExpectedTermsAndConditionsRevision) : IRequest<bool>;

public class VerifyTermsAndConditionsQueryHandler : IRequestHandler<VerifyTermsAndConditionsQuery, bool>
{
    private readonly DbConnection _dbConnection;

    public VerifyTermsAndConditionsQueryHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    public async Task<bool> Handle(VerifyTermsAndConditionsQuery request, CancellationToken cancellationToken)
    {
        const string sql =
            """
            SELECT USR_TACAPPROVED FROM DV_USER
            WHERE NVL(USR_ROWSTATUS, 0) = 0 AND USR_USERID = :UserId
            """;

        // A missing user, an inactive row or a null column all give null here.
        string? acceptedTermsAndConditions = await _dbConnection.QueryFirstOrDefaultAsync<string?>(sql, request);
        
        // This is ordinal, case-sensitive string equality, so null matches only a null expected
        // revision.
        if (acceptedTermsAndConditions == request.ExpectedTermsAndConditionsRevision)
            return true;

        return false;
    }
}
