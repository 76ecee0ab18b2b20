/*
 * Returns the stored auth token. When the auth repository holds no records, it first runs database
 * initialization, then reads the token of the first auth record. Callers get whatever record
 * GetFirstAsync yields after that step.
 */
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Auth;
using IxdeTec.Transmission.Client.Services.Initialization.Db;
using Client.Common.EntityFramework;
using Microsoft.EntityFrameworkCore;

namespace IxdeTec.Transmission.Client.Services.Auth;

public class AuthTokenRetriever : IAuthTokenRetriever
{
    private readonly IRepositoryRead<AuthRecord> _authRepositoryRead;
    private readonly IDbInitializationService _dbInitializationService;

    public AuthTokenRetriever(IRepositoryRead<AuthRecord> authRepositoryRead, IDbInitializationService dbInitializationService)
    {
        _authRepositoryRead = authRepositoryRead;
        _dbInitializationService = dbInitializationService;
    }

    public async Task<string> RetrieveAsync()
    {
        if (_authRepositoryRead.IsEmpty())
        {
            await _dbInitializationService.InitializeAsync();
        }
        
        var authRecord = await _authRepositoryRead.GetFirstAsync();
        return authRecord.Token;
    }
}
