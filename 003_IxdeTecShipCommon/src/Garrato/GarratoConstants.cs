/*
 * Holds the shared registry key path and the debug-time data drive used by the data-folder lookup.
 */
namespace IxdeTec.Ship.Common.Garrato;

public class GarratoConstants
{
    public const string GarratoRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DGS\";

    public const string BaseMappedNetworkDrivePath = "Z:";
}
