using System.Net;

namespace Smtp.Server.Utils;

public static class IpUtils {
    /// <summary>
    /// Non-IP endpoints give an empty string; IPv4-mapped IPv6 addresses come back in dotted IPv4
    /// form.
    /// </summary>
    public static string GetIpString(this EndPoint endPoint) {
        if (endPoint is not IPEndPoint iPEndPoint) {
            return "";
        }

        if (iPEndPoint.Address.IsIPv4MappedToIPv6) {
            return iPEndPoint.Address.MapToIPv4().ToString();
        } else {
            return iPEndPoint.Address.ToString();
        }
    }
}
