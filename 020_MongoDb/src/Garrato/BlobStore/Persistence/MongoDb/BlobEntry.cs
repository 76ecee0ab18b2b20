/*
 * Maps a stored blob to a MongoDB document whose id is the key, and ignores unknown stored fields
 * when reading.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Garrato.BlobStore.Persistence.MongoDb;

[BsonIgnoreExtraElements]
internal class BlobEntry {
    [BsonId]
    public string Key { get; internal set; } = "";

    public ReadOnlyMemory<Byte> Value { get; internal set; } = Array.Empty<Byte>();

    public long Size { get; internal set; }

    /// <summary>
    /// Saved as a string rather than a BSON date.
    /// </summary>
    [BsonRepresentation(BsonType.String)]
    public DateTimeOffset? CreatedAt { get; internal set; }

    public int RefCount { get; internal set; }
}
