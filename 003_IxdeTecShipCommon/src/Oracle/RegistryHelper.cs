/*
 * Builds OracleSettings from the Database* values under the GARRATO DGS registry key. The class is
 * marked Windows-only and also checks the platform at run time, throwing NotSupportedException
 * elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace IxdeTec.Ship.Common.Oracle;

[SupportedOSPlatform("windows")]
public static class RegistryHelper
{
    private const string _garratoDgsRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DGS";
    public static OracleSettings ReadOracleSettingsFromRegistry()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // An absent value defaults to "", while a missing key makes GetValue return null, so
            // each string field ends up either empty or null.
            var host1 = Registry.GetValue(_garratoDgsRegistryKey, "DatabaseHost", "")?.ToString();
            var username = Registry.GetValue(_garratoDgsRegistryKey, "DatabaseUsername", "")?.ToString();
            var password = Registry.GetValue(_garratoDgsRegistryKey, "DatabasePassword", "")?.ToString();
            var database = Registry.GetValue(_garratoDgsRegistryKey, "DatabaseName", "")?.ToString();
            // Convert.ToInt32 accepts a DWORD or numeric text, so 1521 and "1521" both give 1521;
            // a null result gives 0, and the "" default for an absent value throws
            // FormatException.
            var port = Convert.ToInt32((Registry.GetValue(_garratoDgsRegistryKey, "DatabasePort", "")));

            return new OracleSettings()
            {
                Host = host1,
                Username = username,
                Password = password,
                SID = database,
                Port = port
            };
        }

        throw new NotSupportedException();
    }
}
