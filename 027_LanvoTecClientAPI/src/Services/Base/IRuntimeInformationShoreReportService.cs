/*
 * Contract for sending installation data, each call returning a bool outcome: a public key, a
 * rotating public key with its Guid id and textual type, and operating system details for an
 * installation id.
 */
namespace LanvoTec.Client.API.Services.Base;

public interface IRuntimeInformationShoreReportService
{
    Task<bool> SendPublicKey(string publicKey);
    
    Task<bool> SendRotatingPublicKey(
        Guid rotatingKeyId,
        string rotatingKeyType,
        string rotatingPublicKey
    );
    
    Task<bool> ReportOsInformation(
        string installationId,
        string osType,
        string osArch,
        string osDescription,
        string osProductName
    );
}
