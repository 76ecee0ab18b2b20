/*
 * Carries a parser's outcome: success with the parsed readings, or failure with a message.
 */
using IxdeTec.Ship.Application.Services.GatewaySpeed;

namespace IxdeTec.Ship.API.GatewaySpeed;
public class ParseResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a failed result can still be enumerated.
    /// </summary>
    public List<GatewaySpeedData> SpeedData { get; init; } = [];
    public string? ErrorMessage { get; init; }

    public static ParseResult Ok(List<GatewaySpeedData> speedData) => 
        new() { Success = true, SpeedData = speedData};
    
    public static ParseResult Fail(string errorMessage) => 
        new() { Success = false, ErrorMessage = errorMessage };
}
