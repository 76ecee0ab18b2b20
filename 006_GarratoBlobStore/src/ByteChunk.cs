/*
 * Pairs a pooled byte buffer with its hash, level and length metadata. The span overload and Clone
 * rent from the shared pool and copy, so each chunk they return owns its own buffer and must be
 * disposed.
 */
using System;
using System.Buffers;

namespace Garrato.BlobStore;

public readonly struct ByteChunk : IDisposable
{
    public static ByteChunk Empty { get; } = new(MemoryBuffer.Empty, ChunkInformation.Empty);

    public ByteChunk(MemoryBuffer data, ChunkInformation information)
    {
        Data = data;
        ChunkInformation = information;
    }

    public MemoryBuffer Data { get; }
    public ChunkInformation ChunkInformation { get; }

    public static ByteChunk Create(MemoryBuffer data, string hash, short level)
    {
        return new ByteChunk(data, new ChunkInformation(hash, level, data.Memory.Length));
    }

    public static ByteChunk Create(ReadOnlySpan<byte> data, string hash, short level)
    {
        // Rent can hand back a larger block, so the requested length goes to MemoryBuffer to slice
        // it.
        var buffer = MemoryPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(buffer.Memory.Span);
        return Create(new MemoryBuffer(buffer, data.Length), hash, level);
    }

    public ByteChunk Clone()
    {
        // Renting and copying gives the clone its own block, so disposing one chunk leaves the
        // other's data intact.
        var memory = MemoryPool<byte>.Shared.Rent(Data.Length);

        Data.Memory.CopyTo(memory.Memory);

        return new ByteChunk(new MemoryBuffer(memory, Data.Length), new ChunkInformation(ChunkInformation.Hash, ChunkInformation.Level, ChunkInformation.Length));
    }

    public void Dispose()
    {
        Data.Dispose();
    }
}
