/*
 * Describes download settings and turns a numeric file id into a zero-padded file name under the
 * download directory, which is resolved against Program.ContentRootPath.
 */
namespace IxdeTec.Transmission.Client.Configurations;


public class DownloadFilesOptions
{
    public int MaxNumberOfFetchedFilesPerBatch { get; init; }

    public string DownloadDirectory { get; init; }

    public string DownloadDirectoryFullPath => Path.Combine(Program.ContentRootPath, DownloadDirectory);

    public int DownloadChunkSize { get; init; }

    public string Indir { get; init; }

    public string FilePathTemplate => Path.Combine(DownloadDirectoryFullPath, "{0}");

    /// <summary>
    /// Pads the id's decimal digits with leading zeros to 18 characters; for example, id 42 gives
    /// sixteen zeros followed by 42.
    /// </summary>
    public static string GetFilename(ulong fileId)
    {
        int wholeLength = 18;

        string text = fileId.ToString();
        int textLength = text.Length;

        // A ulong can have up to 20 digits, so an id longer than 18 digits makes this negative,
        // and new string then throws ArgumentOutOfRangeException.
        int leadingZerosCount = wholeLength - textLength;

        string filename = $"{new string('0', leadingZerosCount)}{fileId}";
        return filename;
    }

    public string GetFilePath(ulong fileId)
    {
        // Puts the padded name in place of {0} in FilePathTemplate, giving the full path inside
        // the download directory.
        return string.Format(FilePathTemplate, GetFilename(fileId));
    }
}
