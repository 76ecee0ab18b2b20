/*
 * Holds one flag saying whether the new transmission protocol is in use; it starts false and is
 * read and written under a lock.
 */
namespace IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;

public class TransmissionProtocolCache : ITransmissionProtocolCache
{
    /// <summary>
    /// Static, so every instance of the cache shares this one lock.
    /// </summary>
    private static readonly object _lock = new();
    private bool _usesNewTransmissionProtocol;

    public TransmissionProtocolCache() => _usesNewTransmissionProtocol = false;

    public bool UsesNewTransmissionProtocol()
    {
        lock (_lock)
        {
            return _usesNewTransmissionProtocol;
        }
    }

    public void SetUseNewTransmissionProtocolValue(bool value)
    {
        lock (_lock)
        {
            _usesNewTransmissionProtocol = value;
        }
    }
}
