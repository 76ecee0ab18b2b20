/*
 * Process-wide flag, turned on by the log-retrieval registration.
 */
namespace LanvoTec.Utils;

public static class Features
{
	public static bool RetrieveLogs { get; set; } = false;
}
