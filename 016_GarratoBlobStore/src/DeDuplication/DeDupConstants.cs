/*
 * Parameters of the rolling polynomial hash used for content-defined chunking.
 */
namespace Garrato.BlobStore.DeDuplication;

public class DeDupConstants
{
    public const int WinSize = 32;
    public const int WinSizeMinus1 = 31;
    public const ulong PrimeBase = 257;
    public const ulong PrimeMod = 1000000007;
    public const ulong SeekChunkSize = 10238;
    public const int MinChunkSize = 2046;
    public const ulong HashModulo = 8192;

    /// <summary>
    /// Returns 257^32 mod PrimeMod, the weight of the byte that leaves the window when the hash
    /// rolls forward.
    /// </summary>
    public static ulong ComputePowerN()
    {
        var powerIndex = 1ul;
        for (var i = 0; i < WinSize; i++)
        {
            powerIndex = powerIndex * PrimeBase % PrimeMod;
        }
        return powerIndex;
    }
}
