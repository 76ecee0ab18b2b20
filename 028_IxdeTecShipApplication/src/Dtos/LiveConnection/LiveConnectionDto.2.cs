/*
 * Transmission states with explicit values, where Started is -1, and lowercase outcome strings for
 * IcmCheckStatus.
 */
using System.Text.Json.Serialization;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection;

public enum TransmissionStatus
{
    Started = -1,
    Completed = 0
}

public static class IcmCheckStatus
{
    public const string Pass = "pass";
    public const string Fail = "fail";
    public const string Warn = "warn";
    public const string Skip = "skip";
}
