/*
 * Enumerates the three claim rules; NoRestriction has the value 0 and is the default.
 */
namespace LanvoTec.Common.ServiceInfo
{
    public enum ClaimRule
    {
        NoRestriction,
        OneInstallationPerConfig,
        OneConfigPerInstallation
    }
}
