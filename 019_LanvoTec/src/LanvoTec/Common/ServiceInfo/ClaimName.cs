/*
 * Enumerates the claim names, with implicit values from 0 for Source to 8 for AuthenticateUsers.
 */
namespace LanvoTec.Common.ServiceInfo
{
    public enum ClaimName
    {
        Source,
        Destination,
        DnsRequest,
        DnsForwarding,
        UserAuthentication,
        PutLogs,
        EsPolicy,
        EsTag,
        AuthenticateUsers
    }
}
