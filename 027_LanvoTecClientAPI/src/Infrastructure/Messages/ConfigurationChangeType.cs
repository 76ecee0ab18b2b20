/*
 * Kinds of configuration change; Unknown is 0, so it is the enum's default value.
 */
namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public enum ConfigurationChangeType
    {
        Unknown,
        Added,
        Changed,
        Deleted,
    }
}
