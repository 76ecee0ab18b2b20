namespace LanvoTec.IO.FileSystem.NetworkShare
{
#pragma warning disable CS1591
    /// <summary>
    /// Values and order are fixed; changing them alters the numbers exchanged with any code relying
    /// on them.
    /// </summary>
    public enum ResourceDisplaytype
    {
        Generic = 0x00000000,
        Domain = 0x00000001,
        Server = 0x00000002,
        Share = 0x00000003,
        File = 0x00000004,
        Group = 0x00000005,
        Network = 0x00000006,
        Root = 0x00000007,
        Shareadmin = 0x00000008,
        Directory = 0x00000009,
        Tree = 0x0000000a,
        Ndscontainer = 0x0000000b
    };
}
