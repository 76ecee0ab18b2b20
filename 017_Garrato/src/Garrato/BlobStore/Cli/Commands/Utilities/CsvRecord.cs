namespace Garrato.BlobStore.Cli.Commands.Utilities;

/// <summary>
/// One row of CSV output with a blob hash, a level and a length.
/// </summary>
internal sealed record CsvRecord(string Hash, short Level, long Length);
