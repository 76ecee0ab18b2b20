namespace IxdeTec.Ship.Application.Dtos.Imap;

public enum BackupStatus
{
    Success = 0,
    Failure = 1
}

/// <summary>The kind of a startpack report (SPR_TYPE); BackupInfo reads the latest of type 1.</summary>
public enum BackupType
{
    Backup = 1,
    Restore = 2
}

public enum BackupInterval
{
}

public enum BackupDay
{
}
