/*
 * Constants for the SQLite file name and the gRPC receive limit.
 */
namespace BranoLin.Client.Worker.Service;

public class ServiceConstants
{
    public const string DatabaseName = "BranoLin.Provisioning.sqlite3";
    public const int AccountClientMaxReceiveMessageSize = 67108864;
}
