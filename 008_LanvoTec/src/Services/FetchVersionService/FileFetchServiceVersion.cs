/*
 * Reads the service version from the first line of a ".version" file. The file in the content
 * root's parent directory is used first, and the one in the content root itself is the fallback.
 */
using LanvoTec.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.Services.FetchVersionService;

public class FileFetchServiceVersion : IFetchVersion
{

	private readonly ILogger _logger;
	private readonly IOptions<ServiceOptions> _options;

	public FileFetchServiceVersion(ILogger<FileFetchServiceVersion> logger, IOptions<ServiceOptions> options)
	{
		_logger = logger;
		_options = options;
	}

	public async Task<string> GetServiceVersion()
	{
		string directoryVersionFile = ".version";
		// For example, content root /app/publish checks /app/.version first, then
		// /app/publish/.version.
		string relativePath = System.IO.Directory.GetParent(_options.Value.ContentRoot!).ToString();
		var directoryPath = Path.Combine(relativePath, directoryVersionFile);

		var versionFile = Path.Combine(_options.Value.ContentRoot!, ".version");
		if (File.Exists(directoryPath))
		{
			versionFile = directoryPath;
		}

		_logger.LogInformation("Reading version info from " + versionFile);
		StreamReader file = new StreamReader(versionFile);
		// Only the first line is read. An empty file gives null.
		string version = await file.ReadLineAsync();
		file.Close();

		return version;
	}
}
