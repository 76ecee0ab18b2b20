/*
 * Holds topic name constants so every user shares one spelling.
 */
namespace LanvoTec.Utils;

public class Topics
{
	public const string RetrieveLogs = "RetrieveLogs";
}
