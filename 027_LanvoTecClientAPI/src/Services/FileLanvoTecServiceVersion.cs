/*
 * Reads the first line of a version file for two components. The LanvoTec version file is looked
 * for in the content root's parent directory first and in the content root otherwise. The
 * dependency version comes from a fixed path under the common application data folder.
 */
namespace LanvoTec.Client.API.Services;

using Base;
using Microsoft.Extensions.Logging;
using static System.Environment;

public class FileLanvoTecServiceVersion : ILanvoTecServiceVersion
{
    private readonly ILogger _logger;

    public FileLanvoTecServiceVersion(ILogger<FileLanvoTecServiceVersion> logger)
    {
        _logger = logger;
    }

    public async Task<string> GetLanvoTecVersion()
    {
        const string versionFile = ".version";
        var parentdirProgramDataPath = Directory.GetParent(Program.GetContentRoot()).ToString();
        var versionFilePath = Path.Combine(Program.GetContentRoot(), ".version");

        // A .version file in the parent directory wins. Otherwise the content-root path is kept
        // even if that file is absent too, and then StreamReader throws FileNotFoundException.
        if (File.Exists(Path.Combine(parentdirProgramDataPath, versionFile)))
        {
            versionFilePath = Path.Combine(parentdirProgramDataPath, versionFile);
        }
        _logger.LogInformation($"Reading LanvoTec version info from {versionFilePath}");

        using var file = new StreamReader(versionFilePath);
        // Only the first line is returned, and an empty file gives null.
        var version = await file.ReadLineAsync();
        return version;
    }

    public async Task<string> GetDependencyVersion()
    {
        var versionFilePath = Path.Combine(GetFolderPath(SpecialFolder.CommonApplicationData), "Garrato", "Platform", "Dependencies", ".version");
        _logger.LogInformation($"Reading Dependencies version info from {versionFilePath}");

        using var file = new StreamReader(versionFilePath);
        var version = await file.ReadLineAsync();
        return version;
    }
}
