/*
 * Wraps a pooled memory owner with the length actually used, since rented blocks can be larger.
 */
using System;
using System.Buffers;

namespace Garrato.BlobStore;

public readonly struct MemoryBuffer : IDisposable
{
    public static MemoryBuffer Empty { get; } = new(MemoryPool<byte>.Shared.Rent(0), 0);
    private readonly IMemoryOwner<byte> _memoryOwner;
    private readonly int _length;

    public MemoryBuffer(IMemoryOwner<byte> memoryOwner, int length)
    {
        _memoryOwner = memoryOwner;
        _length = length;
    }

    /// <summary>
    /// Hides extra rented bytes; renting 100 may yield 128 bytes, but Memory exposes only 100.
    /// </summary>
    public ReadOnlyMemory<byte> Memory => _memoryOwner.Memory.Slice(0, _length);

    public int Length => _length;

    /// <summary>
    /// Copies of this struct share one owner, so dispose only once.
    /// </summary>
    public void Dispose()
    {
        _memoryOwner.Dispose();
    }
}
