/*
 * Contract for initializing the database asynchronously.
 */
namespace IxdeTec.Transmission.Client.Services.Initialization.Db;

public interface IDbInitializationService
{
    Task InitializeAsync();
}
