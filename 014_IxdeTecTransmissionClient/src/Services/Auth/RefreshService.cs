/*
 * Forces a new token from the LanvoTec client service, stores it in the first auth record and
 * returns it. The record is looked up before the token request, so an empty AuthRecords table
 * throws without contacting the service. The token is returned only after SaveChangesAsync has
 * persisted it.
 */
using IxdeTec.Transmission.Client.Db;
using Client.Common.Services;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.EntityFrameworkCore;

namespace IxdeTec.Transmission.Client.Services.Auth;

public class RefreshService : IRefreshService
{
    private readonly TransmissionClientContext _transmissionClientContext;
    private readonly ILanvoTecClientService _dpClientService;

    public RefreshService(TransmissionClientContext transmissionClientContext, ILanvoTecClientService dpClientService)
    {
        _transmissionClientContext = transmissionClientContext;
        _dpClientService = dpClientService;
    }

    public async Task<string> RefreshTokenAsync()
    {
        var authRecord = await _transmissionClientContext.AuthRecords.FirstOrDefaultAsync();
        if (authRecord is null)
        {
            throw new ArgumentOutOfRangeException("AuthRecords is empty");
        }
        
        var token = await _dpClientService.GetToken(forceNewToken: true);

        authRecord.Token = token;
        await _transmissionClientContext.SaveChangesAsync();
        return token;
    }
}
