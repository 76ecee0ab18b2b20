using System;

namespace BranoLin.Client.Configuration;

public class CrewAuthOptions
{
    /// <summary>
    /// Configuration section these options bind from.
    /// </summary>
    public const string SectionName = "CrewAuth";

    public int ClockSkewSeconds { get; set; } = 60;

    public int DpopProofMaxAgeSeconds { get; set; } = 300;

    /// <summary>
    /// Crew.Auth issuers of platforms beyond the fixed deployments (platform host to issuer), for a
    /// link client connected to another platform, such as the cloud stand-in of a local run.
    /// </summary>
    public Dictionary<string, string> IssuersByPlatformHost { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Derived from ClockSkewSeconds, so the default of 60 gives one minute.
    /// </summary>
    public TimeSpan ClockSkew => TimeSpan.FromSeconds(ClockSkewSeconds);
    /// <summary>
    /// Derived from DpopProofMaxAgeSeconds, so the default of 300 gives five minutes.
    /// </summary>
    public TimeSpan DpopProofMaxAge => TimeSpan.FromSeconds(DpopProofMaxAgeSeconds);
}
