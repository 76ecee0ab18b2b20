/*
 * Carries a blob store's identifier and size as init-only values.
 */
using System;

public class BlobInformation 
{
    public Guid BlobStoreId { get; init; }

    public long Size { get; init; }
}
