/*
 * Exception for a missing chunk; its message shows hash and level, with -1 when no level was
 * given.
 */
using System;

namespace Garrato.BlobStore.Persistence;

public class ChunkNotFoundException : Exception
{
    public ChunkNotFoundException(string hash, short level = -1)
    {
        Hash = hash;
        Level = level;
    }

    public string Hash { get; }

    public short Level { get; }

    public override string Message => $"Chunk not found. Hash: {Hash}, Level: {Level}";
}
