/*
 * Process-wide helpers that tell service runs from debugging and development runs, and place MIME
 * message files under a content root folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IxdeTec.Ship.Common.Infrastructure;

public static class Utils
{
    /// <summary>
    /// Any run without an attached debugger counts as a service, including plain console runs.
    /// </summary>
    public static bool IsService => !Debugger.IsAttached;

    /// <summary>
    /// Only text that bool.TryParse reads as true, such as "true" or "TRUE", enables dev mode; "1",
    /// an unset variable or other text leave it false.
    /// </summary>
    public static bool IsDev => Environment.GetEnvironmentVariable("UseDevEnvironment") is string v
                                       && bool.TryParse(v, out var result)
        && result;

    public static string GetNewMimeMessageFilename()
    {
        // A fresh GUID per call keeps file names distinct within the MimeMessages folder.
        return Path.Combine(GetMimeMessageDirectory(), $"{Guid.NewGuid()}.mim");
    }

    public static string GetMimeMessageDirectory()
    {
        var path = Path.Combine(GetContentRoot(), "MimeMessages");

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetContentRoot()
    {
        // A service's working directory need not be its install folder, so the executable's folder
        // is used; under a debugger the current directory is used.
        if (IsService)
        {
            return Path.GetDirectoryName(Environment.ProcessPath);
        }

        return Directory.GetCurrentDirectory();
    }
}
