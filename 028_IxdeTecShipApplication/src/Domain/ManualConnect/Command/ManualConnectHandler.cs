namespace IxdeTec.Ship.Application.Domain.ManualConnect.Command;

/// <summary>
/// Handler of ManualConnect; 013 registers it as a typed HttpClient (the ship's service manager is
/// reached over HTTP). Its Handle comes with the manual-connect job.
/// </summary>
public class ManualConnectHandler
{
    private readonly HttpClient _httpClient;

    public ManualConnectHandler(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
}
