/*
 * Process-wide static feature switches; RetrieveLogs defaults to false and controls whether
 * log-retrieval notifications get their own routing.
 */
namespace LanvoTec.Utils
{
    public static class Features
    {
        public static bool RetrieveLogs;
    }
}
