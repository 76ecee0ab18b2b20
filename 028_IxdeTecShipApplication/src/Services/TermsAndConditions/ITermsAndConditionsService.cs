/*
 * Declares per-user acceptance checks, reading terms and conditions as a revision and content pair
 * that may be null, and replacing them.
 */
namespace IxdeTec.Ship.Application.Services.TermsAndConditions;

public interface ITermsAndConditionsService
{
    Task<bool> HasUserAcceptedTermsAndConditions(long userId, CancellationToken cancellationToken = default);
    Task<(string? Revision, string? Content)> GetTermsAndConditions(CancellationToken cancellationToken);
    Task<bool> UpdateTermsAndConditions(string revision, string content, CancellationToken cancellationToken = default);
}
