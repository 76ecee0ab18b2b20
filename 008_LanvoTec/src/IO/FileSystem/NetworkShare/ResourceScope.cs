/*
 * Network resource scopes with explicit values 1 through 5, so no member equals the default value
 * 0.
 */
namespace LanvoTec.IO.FileSystem.NetworkShare
{
#pragma warning disable CS1591
    public enum ResourceScope
    {
        Connected = 0x00000001,
        GlobalNetwork = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005
    };
}
