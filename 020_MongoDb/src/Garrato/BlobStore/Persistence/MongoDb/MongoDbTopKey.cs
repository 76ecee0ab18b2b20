/*
 * Maps one MongoDB document that links an external byte key to a blob key, with length, user
 * property, level and optional timestamps.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Garrato.BlobStore.Persistence.MongoDb;

/// <summary>
/// Stored fields with no matching property are skipped when reading, rather than failing
/// deserialization.
/// </summary>
[BsonIgnoreExtraElements]
internal class MongoDbTopKey
{
    /// <summary>
    /// The byte key is the document _id, so each external key has at most one document.
    /// </summary>
    [BsonId] public byte[] ExternalKey { get; internal set; } = [];

    public string BlobKey { get; internal set; } = string.Empty;
    public long AssumedLength { get; internal set; } = -1;
    public string UserProperty { get; internal set; } = string.Empty;
    public short BlobLevel { get; internal set; }

    /// <summary>
    /// Timestamps are stored as strings, not BSON dates.
    /// </summary>
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset? CreateTime { get; internal set; }

    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset? LastAccessTime { get; internal set; }

    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset? DeleteTime { get; internal set; }
}
