/*
 * Works out where the worker keeps its files and supplies two small string and file helpers. The
 * content root is the executable's folder when no debugger is attached, and the current directory
 * otherwise. The temp message folder sits under that root and is created on demand. Data and log
 * folders come from the Windows registry. Off Windows, DataDir falls back to ConfiguredDataDir and
 * LogDir gives null.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeTec.Ship.Worker.Service.Infrastructure;

public static class Utils
{
   #region Directories and filenames

   /// <summary>
   /// Any run without a debugger attached counts as the service, including a plain console launch.
   /// </summary>
   public static bool IsService => !System.Diagnostics.Debugger.IsAttached;

   public static string GetContentRoot()
   {
      var contentRoot = IsService ? Path.GetDirectoryName(Environment.ProcessPath) : Directory
          .GetCurrentDirectory();
      
      return contentRoot;
   }

   public static string GetNewTempMessageFilename()
   {
      // A new GUID per call keeps callers from colliding; only the name is made, not the file.
      return Path.Combine(GetTempMessageDirectory(), $"{Guid.NewGuid()}.eml");
   }

   public static string GetTempMessageDirectory()
   {
      var tempMessageDirectory = Path.Combine(GetContentRoot(), "TempMessages");
      if (!Directory.Exists(tempMessageDirectory))
      {
         Directory.CreateDirectory(tempMessageDirectory);
      }

      return tempMessageDirectory;
   }

   /// <summary>
   /// The DataDir setting, read at start; it stands in for the registry off Windows.
   /// </summary>
   public static string? ConfiguredDataDir { get; set; }

   public static string? GetRegistryDataDir()
   {
      var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

      // The registry exists only on Windows. Other platforms get the DataDir setting.
      if (!isWindows) return ConfiguredDataDir;
      // With a null default, a missing value yields null rather than an exception.
      var ddsDataDir = Registry
         .GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARRATO\\DGS\\", "DataDir", null);
      
      return ddsDataDir?.ToString();
   }

   public static string? GetRegistryLogPath()
   {
      var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

      if (!isWindows) return null;
      var ddsDataDir = Registry
         .GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARRATO\\DGS\\", "LogDir", null);
      
      return ddsDataDir?.ToString();
   }

   #endregion

   public static string TakeUpTo(this string input, int length)
   {
      // A negative length gives an empty string, so "abc".TakeUpTo(-1) is "", and
      // "abc".TakeUpTo(2) is "ab".
      if (string.IsNullOrEmpty(input) || length < 0)
         return string.Empty;

      // Use Substring method to get the first 'length' characters
      if (input.Length > length)
         return input.Substring(0, length);

      return input;
   }
   
   public static void TryDeleteFile(string? path, ILogger logger)
   {
      try
      {
         if (!string.IsNullOrEmpty(path) && File.Exists(path))
            File.Delete(path);
      }
      catch (Exception ex)
      {
         logger.LogWarning(ex, "Failed to delete orphaned mail file {Path}", path);
      }
   }
}
