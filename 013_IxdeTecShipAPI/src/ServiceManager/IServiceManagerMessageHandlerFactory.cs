namespace IxdeTec.Ship.API.ServiceManager;

/// <summary>
/// Service Manager message handler factory.
/// </summary>
public interface IServiceManagerMessageHandlerFactory
{
    /// <summary>
    /// Creates a message handler for a message.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>A message handler.</returns>
    IServiceManagerMessageHandler Create(byte[] message);
}
