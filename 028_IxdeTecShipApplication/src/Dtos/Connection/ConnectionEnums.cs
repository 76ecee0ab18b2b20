namespace IxdeTec.Ship.Application.Dtos.Connection;

/// <summary>DV_CONNECTION.CON_STATUS.</summary>
public enum ConnectionStatus
{
    ConnectionInProgress = 0,
    LogonOK = 1
}

/// <summary>How connections to the cloud are scheduled (a number of at most two digits).</summary>
public enum ScheduleMethod
{
}

/// <summary>The state of a transferred file.</summary>
public enum TransferStatus
{
}
