namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi;

public interface IShipApiLiveConnectionService
{
    /// <summary>
    ///     Opens a long running live connection with IxdeTec.Ship.Api.
    /// </summary>
    Task OpenConnection(CancellationToken cancellationToken);
}
