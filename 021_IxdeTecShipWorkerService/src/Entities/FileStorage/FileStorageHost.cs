/*
 * File storage host id and path, both required when the record is created.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.FileStorage;

public record FileStorageHost
{
    public required long Id { get; init; }
    public required string Path { get; init; }
}
