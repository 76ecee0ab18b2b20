/*
 * Picks the IShipApiLiveConnectionHandler for a given ServerReply from the ship API live
 * connection.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

namespace IxdeTec.Transmission.Client.Services.LiveConnection;

public interface ILiveConnectionHandlerFactory
{
    IShipApiLiveConnectionHandler CreateFrom(ServerReply shipApiReply);
}
