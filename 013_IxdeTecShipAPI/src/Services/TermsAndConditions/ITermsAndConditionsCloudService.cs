namespace IxdeTec.Ship.API.Services.TermsAndConditions;

/// <summary>
/// Service for the terms and conditions: loads them from disk, records acceptance of a revision by
/// a user, and re-checks whether the accepted revision is still the latest.
/// </summary>
public interface ITermsAndConditionsCloudService
{
    /// <summary>
    /// Loads <para>Terms and Conditions</para> file from disk and parses it
    /// </summary>
    Task LoadTermsAndConditionsFromDisk(CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts the latest terms and conditions
    /// </summary>
    /// <param name="userId">User id</param>
    /// <param name="revision">Reference to this [Latest] revision </param>
    Task<bool> Accept(long userId, string revision, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if <para>Terms and Conditions</para> have changed and accept again if latest revision is newer than accepted one  
    /// </summary>
    Task<bool> CheckAndUpdateTermsAndConditions(CancellationToken cancellationToken = default);
}
