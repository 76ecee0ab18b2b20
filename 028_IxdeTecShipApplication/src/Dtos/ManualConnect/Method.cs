namespace IxdeTec.Ship.Application.Dtos.ManualConnect;

/// <summary>What a manual connect does.</summary>
public enum Method
{
    Connect,
    ConnectFilterLcr,
    Export
}
