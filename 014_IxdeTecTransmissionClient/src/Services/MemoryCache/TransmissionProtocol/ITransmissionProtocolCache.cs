namespace IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;

/// <summary>
/// Holds which protocol the transmission API accepts, so the client does not have to ask again on
/// every call.
/// </summary>
public interface ITransmissionProtocolCache
{
    /// <summary>
    ///     Checks the client's cache and see whether the client should use the new Protobuf Transmission Protocol when communicating with TransmissionApi via gRpc.
    ///     Cannot rely just on server's setting specified in server's configuration file as during an active connection between the client & TransmissionApi, possible deployment and restart changes of that configuration file would result in the faulty behavior as it would be considered unstable logic by trying to recognize whether the server should use the old JSON based protocol or a definitely newer one.
    /// </summary>
    bool UsesNewTransmissionProtocol();
    /// <summary>
    ///     Sets the transmission protocol to be used_by/accepted_by TransmissionApi. This cache is used mostly to avoid unecessary requests sent to TransmissionApi when not needed. But the stability of this approach is still yet to be guaranteed. Could be due to faulty logic. Could be due to some outside force acting up for some reason (hackers etc.) Instead of just relying on that, this method is used as well in the case that TransmissionApi responded with a FailedPrecondition to some request which carries a message with the new protocol while the server still uses the old one. Then, this method will be utilized (through the interceptor) to set the transmission protocol in cache to the correct value.
    /// </summary>
    /// <param name="value">True - new protocol, False - old protocol.</param>
    void SetUseNewTransmissionProtocolValue(bool value);
}
