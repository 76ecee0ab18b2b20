using System;
using System.Diagnostics;
using System.IO;

namespace LanvoTec.DesktopNotification.Startup
{
    public class Program
    {
        public static readonly string ApplicationFolder = "LanvoTec.DesktopNotification";
        public static readonly string ApplicationExecutable = "LanvoTec.DesktopNotification.exe";

        public static int Main(string[] args)
        {
            // Windows.UI.Notifications.Interop.ToastNotifierCompat.CreateToastNotifierWithId is supported since build 17763
            // https://learn.microsoft.com/en-us/uwp/api/windows.ui.notifications.toastnotificationmanager.createtoastnotifier#windows_ui_notifications_toastnotificationmanager_createtoastnotifier_system_string_
            if (Environment.OSVersion.Version < new Version(10, 0, 17763, 0))
            {
                // Unsupported operating system
                return 3;
            }

            // Directory with the application files, next to the directory where this .exe is located
            var sourceFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ApplicationFolder));

            // Directory with the actual application
            var destinationFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Garrato",
                ApplicationFolder);

            // Check if destination folder is up to date
            var outOfDate = true;
            if (File.Exists(Path.Combine(destinationFolder, ApplicationExecutable)))
            {
                // A throw here, such as Version.Parse on a malformed FileVersion, falls to the
                // catch and leaves outOfDate true, so a damaged install is recopied rather than
                // launched.
                try
                {
                    var sourceVersion = FileVersionInfo.GetVersionInfo(Path.Combine(sourceFolder, ApplicationExecutable)).FileVersion;
                    var destinationVersion = FileVersionInfo.GetVersionInfo(Path.Combine(destinationFolder, ApplicationExecutable)).FileVersion;
                    // Both versions must be present and parse to the same Version for the copy to
                    // be skipped; a missing FileVersion or a different value leaves outOfDate
                    // true. "1.2" and "1.2.0" parse to different Version values, so they count as
                    // out of date.
                    if (sourceVersion != null && destinationVersion != null && Version.Parse(sourceVersion) == Version.Parse(destinationVersion))
                    {
                        outOfDate = false;
                    }
                }
                catch
                {
                    // Ignore errors, probably caused by damaged application installation,
                    // in which case the files will be overwritten on copy operation.
                }
            }

            // Update destination folder if needed
            if (outOfDate)
            {
                try
                {
                    // Files are only added or overwritten, never deleted, so files dropped from a
                    // newer source stay in the destination. A throw partway leaves a partial copy
                    // and makes Main return 1.
                    CopyDirectory(sourceFolder, destinationFolder, true);
                }
                catch (Exception)
                {
                    // Update failed
                    return 1;
                }
            }

            // Start application
            try
            {
                // The executable is always started from the destination copy, never from the
                // source folder, so the installed version runs.
                StartProcess(Path.Combine(destinationFolder, ApplicationExecutable));
            }
            catch (Exception)
            {
                // Status codes: 0 started, 1 copy failed, 2 start failed, 3 unsupported OS.
                return 2;
            }
            return 0;
        }

        private static void StartProcess(string executable)
        {
            // The launcher does not wait for the started process; Main returns as soon as
            // Process.Start succeeds.
            Process.Start(new ProcessStartInfo
            {
                // Do not use UseShellExecute = true, will trigger exception "program ... used by another process" when copying files
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable)
            });
        }

        /// <summary>
        /// Copy source directory to destination directory, overwriting any existing files in destination directory
        /// </summary>
        /// <param name="sourceDirectory">Source directory</param>
        /// <param name="destinationDirectory">Destination directory</param>
        /// <param name="recursive">Recursively copy sub directories</param>
        /// <exception cref="DirectoryNotFoundException"></exception>
        private static void CopyDirectory(string sourceDirectory, string destinationDirectory, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDirectory);
            // Without this check, a missing source would reach dir.GetDirectories and throw there;
            // the explicit throw gives a message naming the full path.
            if (!dir.Exists) throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // The subdirectory list is taken before the destination is created, so a destination
            // inside the source is not copied into itself.
            var subDirectories = dir.GetDirectories();

            // Create destination directory (does not throw exception if directory exists)
            Directory.CreateDirectory(destinationDirectory);

            foreach (var file in dir.GetFiles())
            {
                var destinationFilePath = Path.Combine(destinationDirectory, file.Name);
                file.CopyTo(destinationFilePath, overwrite: true);
            }

            if (recursive)
            {
                foreach (var subDir in subDirectories)
                {
                    var destinationSubDirPath = Path.Combine(destinationDirectory, subDir.Name);
                    CopyDirectory(subDir.FullName, destinationSubDirPath, true);
                }
            }
        }
    }
}
