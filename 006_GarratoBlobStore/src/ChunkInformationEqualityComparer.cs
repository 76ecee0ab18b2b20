/*
 * Treats chunk descriptions as equal when hash and length match, ignoring level; hashing uses only
 * the hash string.
 */
using System.Collections.Generic;

namespace Garrato.BlobStore;

public class ChunkInformationEqualityComparer : IEqualityComparer<ChunkInformation>
{
    public bool Equals(ChunkInformation x, ChunkInformation y)
    {
        return x.Hash == y.Hash && x.Length == y.Length;
    }

    public int GetHashCode(ChunkInformation obj)
    {
        return obj.Hash.GetHashCode();
    }
}
