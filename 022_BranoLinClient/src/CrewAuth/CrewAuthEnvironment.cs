using LanvoTec.Services.DigitalPlaformClient;
using BranoLin.Client.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BranoLin.Client.CrewAuth;

/// <summary>
/// Which Crew.Auth instance this Access instance's vessels sign with is the same as the instance that the
/// platform they are registered in is associated with. We have no way of doing that using local configuration,
/// so we need to inspect the link client to see which instance it is connected to.
/// </summary>
public sealed class CrewAuthEnvironment
{
	private readonly ILanvoTecClientService linkClient;
	private readonly ILogger<CrewAuthEnvironment> logger;
	private readonly IOptions<CrewAuthOptions> options;

	/// <summary>Fixed deployment facts: the Crew.Auth each link client's platform belongs to.</summary>
	private static readonly Dictionary<string, string> IssuersByPlatformHost = new(StringComparer.OrdinalIgnoreCase)
	{
		["apps-dev.platform.example"] = "https://crew-dev.platform.example/auth",
		["apps-qa.platform.example"] = "https://crew-qa.platform.example/auth",
		["apps.platform.example"] = "https://crew.platform.example/auth",
	};

	/// <summary>
	/// Scoped or not, it holds no state of its own; every call asks the link client again.
	/// </summary>
	public CrewAuthEnvironment(ILanvoTecClientService linkClient, ILogger<CrewAuthEnvironment> logger, IOptions<CrewAuthOptions> options)
	{
		this.linkClient = linkClient;
		this.logger = logger;
		this.options = options;
	}

	/// <summary>The Crew.Auth issuer belonging to a platform, or <see langword="null"/> if the platform is unknown.</summary>
	public static string? IssuerFor(Uri platformUrl) => IssuersByPlatformHost.GetValueOrDefault(platformUrl.Host);

	/// <summary>
	/// Asks the link client which platform it connects to, and says which Crew.Auth issuer that one belongs to.
	/// </summary>
	public async Task<string?> GetIssuerAsync()
	{
		// The link client is asked on every call, so a vessel moved to another platform is seen on
		// the next call.
		var platformUrl = await linkClient.GetServerUrl("");
		// The lookup uses the host only and ignores case, so scheme, port and path of the platform
		// URL do not change the result.
		var issuer = IssuerFor(platformUrl) ?? options.Value.IssuersByPlatformHost.GetValueOrDefault(platformUrl.Host);
		// An unknown platform is logged and returned as null; callers decide whether that is an
		// error.
		if (issuer is null)
			logger.LogWarning("No Crew.Auth issuer is known for the platform {PlatformHost}", platformUrl.Host);
		return issuer;
	}
}
