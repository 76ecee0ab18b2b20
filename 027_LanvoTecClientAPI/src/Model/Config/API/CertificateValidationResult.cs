/*
 * Result of a certificate check: a validity flag, error text and a correlation id.
 */
namespace LanvoTec.Client.API.Model.Config.API;

public class CertificateValidationResult
{
    public string ErrorMessage { get; set; }
    public string CorrelationId { get; set; }
    public bool CertificateValid { get; set; }
}
