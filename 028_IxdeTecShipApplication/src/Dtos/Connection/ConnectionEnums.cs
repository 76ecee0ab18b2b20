namespace IxdeTec.Ship.Application.Dtos.Connection;

/// <summary>DV_CONNECTION.CON_STATUS.</summary>
public enum ConnectionStatus
{
    ConnectionInProgress = 0,
    LogonOK = 1
}

/// <summary>
/// How connections to the cloud are scheduled (a number of at most two digits, DV_VESSEL.VES_SCHEDULINGMETHOD):
/// not at all, every connect interval, or at the fixed times of day (GetNextConnectQuery).
/// </summary>
public enum ScheduleMethod
{
    None = 0,
    Interval = 1,
    FixedTimes = 2
}

/// <summary>The state of a transferred file.</summary>
public enum TransferStatus
{
}
