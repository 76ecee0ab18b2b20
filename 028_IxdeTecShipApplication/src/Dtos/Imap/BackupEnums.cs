namespace IxdeTec.Ship.Application.Dtos.Imap;

public enum BackupStatus
{
    Success = 0,
    Failure = 1
}

public enum BackupType
{
}

public enum BackupInterval
{
}

public enum BackupDay
{
}
