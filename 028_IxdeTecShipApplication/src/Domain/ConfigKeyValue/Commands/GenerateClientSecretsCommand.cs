/*
 * For each requested client id, returns the secret already stored in DV_CONFIGKEYVALUE, or creates
 * a GUID secret and stores it. Handle runs the loop inside a single transaction. GenerateKey
 * builds the lookup keys, ClientSecretAlreadyExists reads an existing secret, and
 * InsertConfigKeyValue writes an id row and a secret row. A failure on any client stops the batch
 * and returns an empty list with a 500 result. In that case the transaction is disposed without
 * commit.
 */
using Access.Client.Shared;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.ConfigKeyValue.Commands;

public record GenerateClientSecretsCommand(IEnumerable<string> ClientIds) : 
    IRequest<(IEnumerable<ClientIdSecret>, ErrorResult)>;

public class GenerateClientSecretsCommandHandler : BaseHandler,
    IRequestHandler<GenerateClientSecretsCommand, (IEnumerable<ClientIdSecret>, ErrorResult)>
{
    private readonly ILogger<GenerateClientSecretsCommandHandler> _logger;

    public GenerateClientSecretsCommandHandler(DbConnection dbConnection, ILogger<GenerateClientSecretsCommandHandler> logger) : base(dbConnection)
    {
        _logger = logger;
    }

    public async Task<(IEnumerable<ClientIdSecret>, ErrorResult)> Handle(GenerateClientSecretsCommand request, CancellationToken cancellationToken)
    {
        // A null or empty list is rejected with 400 before any transaction is opened.
        if (request.ClientIds == null || !request.ClientIds.Any())
        {
            return ([], ErrorResult.Failure(HttpStatusCode.BadRequest, "No client ids provided."));
        }


        var clientDetails = new List<ClientIdSecret>();
        // One transaction covers the whole batch and is committed only after every client id
        // succeeds.
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
        try
        {
            foreach (var clientId in request.ClientIds)
            {
                var clientIdKey = GenerateKey(clientId, "CLIENT_ID");
                var clientSecretKey = GenerateKey(clientId, "CLIENT_SECRET");

                try
                {

                    //Check if client secret already exists
                    var secret = await ClientSecretAlreadyExists(clientSecretKey);
                    // An existing secret is reused as it is, and no rows are written for that
                    // client.
                    if(!string.IsNullOrEmpty(secret))
                    {
                        clientDetails.Add(new ClientIdSecret
                        {
                            ClientId = clientId,
                            ClientSecret = secret
                        });
                        continue;
                    }

                    // A new secret is a random GUID in its default string form.
                    var clientSecret = Guid.NewGuid().ToString();
                    await InsertConfigKeyValue(clientIdKey, clientSecretKey, clientId, clientSecret);

                    clientDetails.Add(new ClientIdSecret
                    {
                        ClientId = clientId,
                        ClientSecret = clientSecret
                    });
                    
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to generate client secret for client '{ClientId}'. Error: {ErrorMessage}", clientId, ex.Message);
                    // This returns on the first failing client. The finally block then disposes
                    // the uncommitted transaction, so rows written for earlier clients in this
                    // batch are rolled back.
                    return ([], ErrorResult.Failure(HttpStatusCode.InternalServerError, "Failed to generate client secret."));
                }
            }
            
            await transaction.CommitAsync(cancellationToken);
            // The pairs come back in request order, and reused and new secrets are mixed in the
            // same list.
            return ErrorResult.Success(clientDetails);
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    private static string GenerateKey(string clientId, string suffix)
    {
        // For example, "abc" with suffix "CLIENT_SECRET" gives "ABC_CLIENT_SECRET". Because of the
        // uppercasing, "abc" and "ABC" share the same keys.
        return $"{clientId.ToUpper()}_{suffix}";
    }
    /// <summary>
    /// This returns null when no row has the key, and the first row's value when several do.
    /// </summary>
    public async Task<string> ClientSecretAlreadyExists(string clientSecretKey)
    {
        var sql = @"
            SELECT CKV_VALUE
            FROM DV_CONFIGKEYVALUE
            WHERE CKV_KEY = :ClientSecretKey";

        return await _dbConnection.QueryFirstOrDefaultAsync<string>(sql, new
        {
            ClientSecretKey = clientSecretKey
        });

    }

    /// <summary>
    /// The same INSERT runs twice, and the sequence supplies each row's id. The first row stores
    /// the client id and the second stores the secret.
    /// </summary>
    public async Task InsertConfigKeyValue(string clientIdKey, string clientSecretKey, string clientId, string clientSecret)
    {
        var sql = @"
            INSERT INTO DV_CONFIGKEYVALUE (
                CKV_CONFIGKEYVALUEID, CKV_KEY, CKV_VALUE
            ) VALUES (
                DV_CONFIGKEYVALUE_SEQ.nextval, :ClientKey, :ClientValue
            )";

        try
        {
            await _dbConnection.ExecuteAsync(sql, new { ClientKey = clientIdKey, ClientValue = clientId});
            await _dbConnection.ExecuteAsync(sql, new { ClientKey = clientSecretKey, ClientValue = clientSecret});
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occured while adding client secret.");
            // The exception is logged with its stack trace and rethrown, so Handle's catch can
            // abort the batch.
            throw;
        }
    }
}
