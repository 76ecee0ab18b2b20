/*
 * Accumulates statistics for one blob store: total and duplicated bytes and chunks, with stored
 * figures derived by subtraction, plus chunk counters for levels 0 to 5.
 */
using System;

namespace Garrato.BlobStore;

public class StoreReport
{
    public Guid BlobStoreId { get; set; }
    public long TotalSize { get; set; }
    public long DuplicatedBytes { get; set; }

    /// <summary>
    /// E.g. 1000 total bytes with 300 duplicated gives 700 stored.
    /// </summary>
    public long StoredSize => TotalSize - DuplicatedBytes;

    public int TotalChunks { get; set; }

    public int DuplicatedChunks { get; set; }

    /// <summary>
    /// E.g. 50 chunks with 12 duplicates gives 38 stored.
    /// </summary>
    public int StoredChunks => TotalChunks - DuplicatedChunks;

    public long Level0Chunks { get; set; }

    public long Level1Chunks { get; set; }

    public long Level2Chunks { get; set; }

    public long Level3Chunks { get; set; }

    public long Level4Chunks { get; set; }

    public long Level5Chunks { get; set; }

    /// <summary>
    /// Only levels 0 through 5 are counted; any other level changes nothing.
    /// </summary>
    public void IncrementChunkLevel(short level)
    {
        switch (level)
        {
            case 0:
                Level0Chunks++;
                break;
            case 1:
                Level1Chunks++;
                break;
            case 2:
                Level2Chunks++;
                break;
            case 3:
                Level3Chunks++;
                break;
            case 4:
                Level4Chunks++;
                break;
            case 5:
                Level5Chunks++;
                break;
        }
    }
}
