using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Client.Common.Utils;

public static class HardwareHelper
{
    /// <summary>
    /// A stable id of this machine, sent with transmission calls: the Windows machine GUID, or the
    /// machine id elsewhere; the host name when neither can be read.
    /// </summary>
    public static string GetHardwareId()
    {
        string id = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            id = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        else if (File.Exists("/etc/machine-id"))
            id = File.ReadAllText("/etc/machine-id").Trim();

        return string.IsNullOrEmpty(id) ? Environment.MachineName : id;
    }
}
