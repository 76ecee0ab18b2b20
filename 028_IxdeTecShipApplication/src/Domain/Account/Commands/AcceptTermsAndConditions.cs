/*
 * Records that a user accepted a terms-and-conditions revision by writing the revision string onto
 * that user's DV_USER row. Success depends only on the row count.
 */
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Commands;

public record AcceptTermsAndConditions(long UserId, string AcceptedRevision) : IRequest<ErrorResult>;

public class AcceptTermsAndConditionsHandler : IRequestHandler<AcceptTermsAndConditions, ErrorResult>
{
    private readonly DbConnection _dbConnection;
    
    public AcceptTermsAndConditionsHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }
    
    public async Task<ErrorResult> Handle(AcceptTermsAndConditions request, CancellationToken cancellationToken)
    {
        const string sql =
            """
            UPDATE DV_USER SET USR_TACAPPROVED = :AcceptedRevision WHERE USR_USERID = :UserId
            """;

        // Dapper binds the record's UserId and AcceptedRevision properties to the named
        // parameters. An unknown user id updates zero rows and yields the 500 failure.
        int affected = await _dbConnection.ExecuteAsync(sql, request);
        
        if (affected > 0)
            return ErrorResult.Success();
        
        return ErrorResult.Failure(HttpStatusCode.InternalServerError, "Unable to accept terms and conditions for user");
    }
}
