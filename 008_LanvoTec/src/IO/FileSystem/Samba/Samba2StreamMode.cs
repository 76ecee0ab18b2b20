/*
 * Chooses read or write for a Samba stream; Read, being 0, is the default value.
 */
namespace LanvoTec.IO.FileSystem.Samba
{
    public enum Samba2StreamMode
    {
        Read,
        Write
    }
}
