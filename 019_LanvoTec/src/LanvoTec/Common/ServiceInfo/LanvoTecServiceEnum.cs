/*
 * Enumerates the services by name, with implicit values from 0 for LanvoTec to 12 for
 * GarratoFetch. Inserting a member shifts the values of every later one.
 */
namespace LanvoTec.Common.ServiceInfo
{
    public enum LanvoTecServiceEnum
    {
        LanvoTec,
        GarratoDriveV2Api,
        GarratoProtect,
        GarratoIdentityManagement,
        GarratoSyslogCollector,
        GarratoEventlogCollector,
        GarratoEndpointSecurity,
        GarratoIxdeTecTransmission,
        GarratoIxdeTecShipApi,
        IxdeTec,
        GarratoDorranoOnPrem,
        BranoLin,
        GarratoFetch
    }
}
