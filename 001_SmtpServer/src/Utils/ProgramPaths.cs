/*
 * Resolves where the server keeps its files: a content root, a MimeMessages directory beneath it,
 * and a Temp subdirectory for in-progress messages. It also reads a log directory from the Windows
 * registry. The directory getters create their folder on demand, so the filename helpers return
 * paths whose parent directory exists.
 */
using System.Runtime.InteropServices;

#pragma warning disable CA1416 //Suppress 'code can only be executed on ''windows''

namespace Smtp.Server.Utils;

public static class ProgramPaths {
    /// <summary>
    /// Counts as a service whenever no debugger is attached, so a console run without a debugger
    /// also counts.
    /// </summary>
    public static bool IsService => !System.Diagnostics.Debugger.IsAttached;

    public const string GarratoRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DGS\";

    public static string GetNewMimeMessageFilename() {
        // Make file name in MIME directory
        return Path.Combine(GetMimeMessageDirectory(), $"{Guid.NewGuid()}.mim");
    }
    /// <summary>
    /// Each name is a fresh GUID with a .mim extension, so concurrent messages do not collide.
    /// </summary>
    public static string GetTempNewMimeMessageFilename() {
        // Make file name in temporary MIME directory
        return Path.Combine(GetMimeMessageTempDirectory(), $"{Guid.NewGuid()}.mim");
    }

    public static string GetMimeMessageTempDirectory() {
        var mimeDir = Path.Combine(GetContentRoot(), "MimeMessages", "Temp");
        if (!Directory.Exists(mimeDir)) {
            Directory.CreateDirectory(mimeDir);
        }
        return mimeDir;
    }

    public static string GetMimeMessageDirectory() {
        var mimeDir = Path.Combine(GetContentRoot(), "MimeMessages");
        if (!Directory.Exists(mimeDir)) {
            Directory.CreateDirectory(mimeDir);
        }
        return mimeDir;
    }

    public static string GetContentRoot() {
        // As a service, the root is the executable's folder; under a debugger it is the current
        // working directory.
        if (IsService) {
            return Path.GetDirectoryName(Environment.ProcessPath)!;
        }

        return Directory.GetCurrentDirectory();
    }

    public static string? GetRegistryLogPath() {
        var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        if (!isWindows) {
            return null;
        }
        // Yields null off Windows, and also when the key or the LogDir value is absent.
        return Microsoft.Win32.Registry.GetValue(GarratoRegistryPath, "LogDir", null)?.ToString();
    }
}
