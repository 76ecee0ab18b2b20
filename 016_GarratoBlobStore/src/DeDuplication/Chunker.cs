/*
 * Splits a byte stream into content-defined chunks and builds levels of hash lists above them.
 * Each Chunker writes its chunks, tagged with its level, to a shared channel. It also feeds the
 * ASCII hashes of those chunks into a pipe, where the next-level Chunker reads them and chunks
 * that hash list the same way. Levels 0 to 4 exist, and each next level runs at the same time as
 * its parent. Only level 0 completes the channel, after the levels below it have finished.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Text;
using System.Threading.Channels;

namespace Garrato.BlobStore.DeDuplication;

public class Chunker : IDisposable
{
    private readonly int _maxChunkSize;
    private readonly DeDuplicationAlgorithm _algorithm;
    private readonly Chunker? _nextLevelChunker;
    private readonly short _level;

    public Chunker(int maxChunkSize = 32736) : this(0, maxChunkSize)
    {
    }

    private Chunker(short level, int maxChunkSize = 32768)
    {
        _level = level;
        _maxChunkSize = maxChunkSize;
        _algorithm = new DeDuplicationAlgorithm(_maxChunkSize);
        // The chain is built recursively, so a level-0 Chunker owns four further levels.
        if (level < 4)
        {
            _nextLevelChunker = new Chunker((short)(level + 1), _maxChunkSize);
        }
    }

    public async Task ChunkAsync(ChannelWriter<ByteChunk> channel, PipeReader reader, CancellationToken cancellationToken = default)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(_maxChunkSize).AsMemory();
        var numberOfChunks = 0;
        string? previousHash = null;
        
        var pipeOptions = new PipeOptions(pauseWriterThreshold: 65536, resumeWriterThreshold: 32768);
        var pipe = new Pipe(pipeOptions);
        
        var nextLevelAwaiter = _nextLevelChunker?.ChunkAsync(channel, pipe.Reader, cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            // Asks for a full chunk's worth of bytes; near the end of the stream fewer bytes may
            // come back.
            var result = await reader.ReadAtLeastAsync(_maxChunkSize, cancellationToken);
            if (result.IsCompleted && result.Buffer.IsEmpty)
            {
                await pipe.Writer.CompleteAsync();
                break;
            }

            var byteChunk = Read(result.Buffer, ref buffer);
            await channel.WriteAsync(byteChunk, cancellationToken);
            // Only the chunk's recorded length is consumed, so the remaining bytes stay in the
            // reader for the next pass.
            var consumed = result.Buffer.GetPosition(byteChunk.ChunkInformation.Length);
            reader.AdvanceTo(consumed, consumed);
            
            numberOfChunks++;
            
            // The first hash is held back until a second chunk appears. A level that yields only
            // one chunk therefore sends nothing upward, and that chunk is the top of the levels.
            if(previousHash != null && numberOfChunks == 2)
                await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(previousHash), cancellationToken);
            
            if(numberOfChunks > 1)
                await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(byteChunk.ChunkInformation.Hash), cancellationToken);
            previousHash = byteChunk.ChunkInformation.Hash;
        }

        await reader.CompleteAsync();

        if (nextLevelAwaiter != null)
        {
            await nextLevelAwaiter;
        }

        if (_level == 0)
        {
            channel.TryComplete();
        }
    }

    public void Dispose()
    {
        _nextLevelChunker?.Dispose();
    }

    private ByteChunk Read(ReadOnlySequence<byte> sequence, ref Memory<byte> buffer)
    {
        var reader = new SequenceReader<byte>(sequence);
        var readBytes = Math.Min(sequence.Length, _maxChunkSize);
        if (!reader.TryCopyTo(buffer.Span[..(int) readBytes]))
        {
            throw new InvalidOperationException();
        }
        
        var result = _algorithm.DeDuplicate(buffer.Span[..(int)readBytes]);
        var hash = HashingTools.ComputeHashStr(result);

        return ByteChunk.Create(result, hash, _level);
    }
}
