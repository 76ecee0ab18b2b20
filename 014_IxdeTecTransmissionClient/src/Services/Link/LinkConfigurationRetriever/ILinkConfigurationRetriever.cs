namespace IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;

public interface ILinkConfigurationRetriever
{
    /// <summary>
    ///     Retrieves the server address from the configuration.
    /// </summary>
    /// <returns>A string containing the server address.</returns>
    Task<string> RetrieveServerAddressAsync();
}
