using Microsoft.Extensions.Options;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace IxdeTec.Ship.Common.Domain.NetworkControl
{
    /// <summary>
    /// Reads and writes the registry values that control live traffic reporting
    /// and the UDP speed report port.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class NetworkControlRegistryCommon
    {
        public const string RegistryPath = @"SOFTWARE\GARRATO\DuaCorePro";
        public const string EnableTrafficLogKey = "EnableTrafficLogToFile";
        public const string UdpSpeedReportPortKey = "UdpSpeedReportPort";

        /// <summary>
        /// Checks whether live traffic reporting is enabled via the registry.
        /// Returns true if the EnableTrafficLogToFile key is set to "true" (case-insensitive).
        /// </summary>
        public static bool CheckLiveTrafficReportingEnabled()
        {
            var keyValue = Registry.LocalMachine
                .OpenSubKey(RegistryPath)
                ?.GetValue(EnableTrafficLogKey, "false");

            // Reached only when the key is absent; an existing key missing the value yields the
            // "false" default instead.
            if (keyValue == null)
                return false;

            // Any stored text other than "true" in any casing, including "1" or "yes", counts as
            // disabled.
            return keyValue.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Updates the EnableTrafficLogToFile registry entry to reflect the current config.
        /// Creates the registry key if it does not already exist.
        /// </summary>
        public static bool UpdateRegistry(INetworkControlClientConfig config)
        {
            try
            {
                // OpenSubKey returns null when the key is missing, so the key is created here;
                // both need write access to HKLM.
                using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: true)
                             ?? Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true);
                if (key == null)
                    return false;

                // Stored as lowercase text, e.g. True becomes "true", so the case-insensitive
                // check on read sees the same value.
                key.SetValue(EnableTrafficLogKey, config.LiveTraffic.Enabled.ToString().ToLowerInvariant(), RegistryValueKind.String);
                return true;
            }
            catch
            {
                // Access denied and other registry failures are reported as false rather than
                // thrown.
                return false;
            }
        }

        /// <summary>
        /// Returns the configured UDP speed report port, or null if not configured.
        /// </summary>
        public static int? GetUdpSpeedPort()
        {
            try
            {
                var value = Registry.LocalMachine
                    .OpenSubKey(RegistryPath)
                    ?.GetValue(UdpSpeedReportPortKey);
                // Only a DWORD value reads back as int; a port stored as a string or QWORD is
                // treated as not configured.
                return value is int port ? port : null;
            }
            catch
            {
                // A read failure is treated the same as no configured port.
                return null;
            }
        }

        /// <summary>
        /// Sets the UDP speed report port in the registry.
        /// </summary>
        public static bool SetUdpSpeedPort(int port)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: true)
                             ?? Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true);
                if (key == null)
                    return false;

                // Written as DWORD so that GetUdpSpeedPort can read it back as int.
                key.SetValue(UdpSpeedReportPortKey, port, RegistryValueKind.DWord);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Interface for live traffic configuration.
    /// </summary>
    public interface ILiveTrafficConfig
    {
        /// <summary>
        /// Gets a value indicating whether live traffic is enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        bool Enabled { get; }

        /// <summary>
        /// Gets the reporting interval in minutes.
        /// </summary>
        [JsonPropertyName("reportingIntervalMin")]
        int ReportingIntervalMin { get; }
    }

    /// <summary>
    /// Interface for network control client configuration.
    /// </summary>
    public interface INetworkControlClientConfig
    {
        /// <summary>
        /// Gets the live traffic configuration.
        /// </summary>
        [JsonPropertyName("liveTrafficConfiguration")]
        LiveTrafficConfig LiveTraffic { get; }
    }
}
