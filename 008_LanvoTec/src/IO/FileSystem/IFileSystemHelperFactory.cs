/*
 * Factory contract whose Create method returns an IFileSystemHelper.
 */
namespace LanvoTec.IO.FileSystem
{
    public interface IFileSystemHelperFactory
    {
        IFileSystemHelper Create();
    }
}
