/*
 * Nested reply records report affected row counts, removed blob file counts, or an array of top
 * key information.
 */
using Akka.Actor;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using System.Collections.Immutable;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class Responses
{
    public sealed record Success(int NumberOfRowsAffected);
    public sealed record RemovedUnusedBlobFiles(int FilesRemovedCount);
    public sealed record FetchAllTopKeyInformation(TopKeyInformationDto[] TopKeyInformationDtos);
}
