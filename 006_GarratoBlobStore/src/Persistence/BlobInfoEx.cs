/*
 * Positional record describing one listed blob: ids, level, timestamps and an assumed length.
 */
using Garrato.BlobStore.Persistence;
using System;

namespace Garrato.BlobStore.Persistence;

public record BlobInfoEx(string BlobId, string BlobKey, int BlobLevel, DateTimeOffset LastAccessTime, DateTimeOffset? DeleteTime, int AssumedLength);
