namespace IxdeTec.Ship.Worker.Service.Entities.Storage;

/// <summary>
/// Represents the origin and whether we can get this large folders storage size
/// </summary>
public record FolderStorageSize(int OracleFolderSizeMb, int CsFolderSizeMb, int MailStoreFolderSizeMb);
