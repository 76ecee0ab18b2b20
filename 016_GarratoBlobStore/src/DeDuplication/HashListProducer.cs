/*
 * Splits a stream of ASCII hash bytes, arriving in chunks of any size, into 44-character strings,
 * and carries an incomplete trailing hash over to the next call. The method is an iterator, so
 * nothing runs until it is enumerated, and the remainder is updated only when enumeration reaches
 * the end.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Text;

namespace Garrato.BlobStore.DeDuplication;

public class HashListProducer
{
    private readonly byte[] _remainderData = new byte[44];
    private ReadOnlyMemory<byte> _remainder = ReadOnlyMemory<byte>.Empty;
    
    public IEnumerable<string> GetHashListForLevel(ReadOnlyMemory<byte> chunk)
    {
        byte[]? pool = null;
        var buffer = ArrayPool<byte>.Shared.Rent(chunk.Length).AsMemory();
        chunk.CopyTo(buffer);
        var memory = buffer[..chunk.Length];
        
        try
        {
            // The remainder lives in _remainderData, so it is copied out before that array is
            // overwritten below. For example, 12 leftover bytes plus an 80-byte chunk make 92
            // bytes, which give two hashes and 4 bytes kept.
            if (_remainder.Length > 0)
            {
                var size = chunk.Length + _remainder.Length;
                pool = ArrayPool<byte>.Shared.Rent(size);
                
                memory = pool.AsMemory()[..size];
                _remainder.CopyTo(memory);
                chunk.CopyTo(memory[_remainder.Length..]);    
            }

            while (memory.Length >= 44)    
            {
                var hashMemory = memory[..44];
                yield return Encoding.ASCII.GetString(hashMemory.Span);
                memory = memory[44..];
            }

            if (memory.Length > 0)
            {
                memory.CopyTo(_remainderData);
                _remainder = _remainderData.AsMemory(0, memory.Length);
            }
            else
            {
                _remainder = ReadOnlyMemory<byte>.Empty;
            }
        }
        finally
        {
            if (pool != null)
            {
                ArrayPool<byte>.Shared.Return(pool);
            }
        }
    }
}
