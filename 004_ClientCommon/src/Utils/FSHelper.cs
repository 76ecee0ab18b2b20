namespace Client.Common.Utils;

public static class FSHelper
{
    /// <summary>Creates the directory and its parents unless it already exists.</summary>
    public static void EnsureDirectoryCreated(string path)
    {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
    }
}
