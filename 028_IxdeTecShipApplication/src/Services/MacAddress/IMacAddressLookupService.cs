/*
 * Declares a lookup from a MAC address string to a vendor string.
 */
namespace IxdeTec.Ship.Application.Services.MacAddress;

public interface IMacAddressLookupService
{
    string LookupVendor(string macAddress);
}
