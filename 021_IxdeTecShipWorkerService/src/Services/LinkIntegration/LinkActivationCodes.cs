/*
 * Shore activation code request, reply and outcome records.
 */
namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

public record GenerateActivationCodeRequestDto(
    long VesselId,
    string SerialId);

public record ActivationCodeDto(string? ActivationCode);

/// <summary>
/// Both are null when shore could not be reached.
/// </summary>
public record ActivationCodeResult(
    string? ActivationCode,
    string? Rejection);
