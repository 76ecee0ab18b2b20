/*
 * Recursively copies a directory tree, creating destination folders as it descends. Files in each
 * folder are copied before its subfolders are visited.
 */
namespace LanvoTec.Client.API.Infrastructure.Utils;

public static class DirectoryUtils
{
    public static void DirectoryCopy(string sourceDirName, string destDirName)
    {
        if (!Directory.Exists(destDirName)) Directory.CreateDirectory(destDirName);

        var dir = new DirectoryInfo(sourceDirName);

        if (!dir.Exists) throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

        var dirs = dir.GetDirectories();
        var files = dir.GetFiles();

        foreach (var file in files)
        {
            var temppath = Path.Combine(destDirName, file.Name);
            // Overwrite is true, so same-named destination files are replaced. Destination files
            // with no source counterpart are left as they are.
            file.CopyTo(temppath, true);
        }

        foreach (var subdir in dirs)
        {
            var temppath = Path.Combine(destDirName, subdir.Name);
            DirectoryCopy(subdir.FullName, temppath);
        }
    }
}
