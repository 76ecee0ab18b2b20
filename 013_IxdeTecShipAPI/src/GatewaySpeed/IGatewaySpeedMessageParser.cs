namespace IxdeTec.Ship.API.GatewaySpeed
{
    /// <summary>
    /// Turns the raw bytes of one UDP packet into a ParseResult.
    /// </summary>
    public interface IGatewaySpeedMessageParser
    {
        /// <summary>
        /// Parse the bytes from a Gateway Speed message received on the UDP socket
        /// </summary>
        /// <param name="messageBytes">byte[] collection of bytes received in a UDP packet</param>
        ParseResult Parse(byte[] messageBytes);
    }
}
