/*
 * Holds fixed client and message-header constants plus two UDP port settings. On Windows the ports
 * come from the registry, and elsewhere they fall back to built-in defaults. The ports are looked
 * up on every access rather than cached.
 */
using IxdeTec.Ship.Common.Domain.NetworkControl;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace IxdeTec.Ship.Application
{
    public static class ServiceConstants
    {
        public const string ClientId = "shipapi";

        /// <summary>
        /// Each Name constant pairs with the Value constant that follows it.
        /// </summary>
        public const string LinkTransferVersionName = "Garrato-Transfer-Version";
        public const string LinkTransferVersionValue = "1";

        public const string LinkTransferTopicName = "Garrato-Transfer-Topic";
        public const string LinkTransferTopicValue = "email-command-response";

        public const string LinkTransferMimeName = "Garrato-Transfer-MIME";
        public const string LinkTransferMimeValue = "application/json";

        public const string LinkTransferTaskEndpoint = "/api/transfertask";

        const int _serviceManagerDefaultUdpPortNumber = 4592;
        public static int ServiceManagerUdpPortNumber
        {
            get
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return _serviceManagerDefaultUdpPortNumber;
                }
                // Registry.GetValue returns the given default when the value is absent and null
                // when the key itself is missing, and the ?? turns that null into the default
                // 4592.
                return (int)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARRATO\\DGS\\", "MailNotificationPortNo", _serviceManagerDefaultUdpPortNumber) ?? _serviceManagerDefaultUdpPortNumber);
            }
        }

        const int _gatewaySpeedDefaultUdpPortNumber = 4560;
        public static int GatewaySpeedUdpPortNumber
        {
            get
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return _gatewaySpeedDefaultUdpPortNumber;
                }
                // A null from the shared registry helper likewise yields 4560.
                return NetworkControlRegistryCommon.GetUdpSpeedPort() ?? _gatewaySpeedDefaultUdpPortNumber;
            }
        }

    }
}
