/*
 * Network resource types whose explicit values jump from Print at 2 to Reserved at 8.
 */
namespace LanvoTec.IO.FileSystem.NetworkShare
{
#pragma warning disable CS1591
    public enum ResourceType
    {
        Any = 0x00000000,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008
    };
}
