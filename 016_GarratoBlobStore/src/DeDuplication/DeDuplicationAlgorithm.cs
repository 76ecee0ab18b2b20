/*
 * Finds the first content-defined cut point in a span, using a Rabin–Karp style rolling hash over
 * a 32-byte window, and returns the prefix up to that point.
 */
using System;

namespace Garrato.BlobStore.DeDuplication;

public class DeDuplicationAlgorithm
{
    private readonly int _maxChunkSize;
    private readonly ulong _powerN;

    public DeDuplicationAlgorithm(int maxChunkSize)
    {
        _maxChunkSize = maxChunkSize;
        _powerN = DeDupConstants.ComputePowerN();
    }

    public ReadOnlySpan<byte> DeDuplicate(ReadOnlySpan<byte> blob)
    {
        var start = DeDupConstants.MinChunkSize;
        var hash = 0ul;
        var calculateFirstHash = true;

        // The window is the 32 bytes that end just before start. A cut is taken when the window's
        // nonzero hash is divisible by 8192, or when start reaches the maximum chunk size. With a
        // maximum of 32736 and no earlier match, the result is the first 32736 bytes. A span of at
        // most 2046 bytes is returned whole.
        while (start < blob.Length)
        {
            var chunkStart = start - DeDupConstants.WinSize;

            if (calculateFirstHash)
            {
                hash = Hash(blob.Slice(chunkStart, DeDupConstants.WinSize));
                calculateFirstHash = false;
            }
            else
            {
                hash = this.Hash(blob, chunkStart, hash);
            }

            if (hash != 0)
            {
                if (hash % DeDupConstants.HashModulo == 0 || start >= _maxChunkSize)
                {
                    return blob[..start];
                }
            }
            
            start += 1;
        }
        
        return blob;
    }

    private static ulong Hash(ReadOnlySpan<byte> blob)
    {
        var hash = 0UL;
        foreach (var c in blob)
        {
            hash = hash * DeDupConstants.PrimeBase;
            hash += c;
            hash = hash % DeDupConstants.PrimeMod;
        }
        
        return hash;
    }

    private ulong Hash(ReadOnlySpan<byte> blob, int pos, ulong previousHash)
    {
        var newHash = (long)previousHash * (long) DeDupConstants.PrimeBase;
        newHash += blob[pos + DeDupConstants.WinSizeMinus1];
        newHash = newHash % (long) DeDupConstants.PrimeMod;
        // Removes the byte that left the window, weighted by 257^32. Adding PrimeMod when the
        // result is negative keeps the hash in range.
        newHash -= (long)(_powerN * blob[pos - 1] % DeDupConstants.PrimeMod);
        if (newHash < 0)
        {
            newHash += (long) DeDupConstants.PrimeMod;
        }

        return (ulong)newHash;
    }
}
