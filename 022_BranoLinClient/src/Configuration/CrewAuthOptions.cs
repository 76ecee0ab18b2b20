using System;

namespace BranoLin.Client.Configuration;

public class CrewAuthOptions
{
    public const string SectionName = "CrewAuth";

    public int ClockSkewSeconds { get; set; } = 60;

    public int DpopProofMaxAgeSeconds { get; set; } = 300;

    public TimeSpan ClockSkew => TimeSpan.FromSeconds(ClockSkewSeconds);
    public TimeSpan DpopProofMaxAge => TimeSpan.FromSeconds(DpopProofMaxAgeSeconds);
}
