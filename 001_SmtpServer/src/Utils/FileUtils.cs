/*
 * Deletes a file only when the path is non-empty and the file exists.
 */
namespace Smtp.Server.Utils;

public static class FileUtils {
    public static void TryDelete(string filePath) {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) {
            return;
        }

        File.Delete(filePath);
    }
}
