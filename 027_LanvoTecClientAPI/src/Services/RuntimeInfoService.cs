/*
 * Describes the running platform: OS type, architecture, description and a product name chosen per
 * platform. It also reports the .NET framework description and the process architecture
 * separately. Windows takes its product name from the registry, Linux and macOS build one from the
 * runtime identifier and OS description, and any other platform gets an empty product name.
 */
namespace LanvoTec.Client.API.Services;

using Base;
using System.Runtime.InteropServices;
using System;
using Microsoft.Win32;

public class RuntimeInfoService : IRuntimeInfoService
{
    public Base.OsInfo GetOperatingSystemInfo(ILogger logger)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var productName = "Windows";
            // If the registry read throws, including when a null return makes ToString fail, the
            // name stays "Windows" and a warning is logged.
            try
            {
                productName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "").ToString();
            }
            catch(Exception e)
            {
                logger.LogWarning($"Could not read os product name from registry, got exception: {e.Message}");
            }

            return new OsInfo
            {
                Type = "Windows",
                Arch = RuntimeInformation.OSArchitecture.ToString(),
                Description = RuntimeInformation.OSDescription,
                ProductName =  productName
            };
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The name is the runtime identifier, a space, and then the full OS description text.
            var productName = $"{RuntimeInformation.RuntimeIdentifier} {RuntimeInformation.OSDescription}";
            return new OsInfo
            {
                Type = "Linux",
                Arch = RuntimeInformation.OSArchitecture.ToString(),
                Description = RuntimeInformation.OSDescription,
                ProductName = productName
            };
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var productName = $"{RuntimeInformation.RuntimeIdentifier} {RuntimeInformation.OSDescription}";
            return new OsInfo
            {
                Type = "Mac",
                Arch = RuntimeInformation.OSArchitecture.ToString(),
                Description = RuntimeInformation.OSDescription,
                ProductName = productName
            };
        }

        return new OsInfo
        {
            Type = "Unknown",
            Arch = RuntimeInformation.OSArchitecture.ToString(),
            Description = RuntimeInformation.OSDescription,
            ProductName = string.Empty
        };
    }

    public Base.FrameworkInfo GetFrameworkInfo()
    {
        return new Base.FrameworkInfo
        {
            Name = RuntimeInformation.FrameworkDescription,
            Arch = RuntimeInformation.ProcessArchitecture.ToString()
        };
    }
}
