/*
 * Carries the link integration state to be written, and its two factories fix the status and error
 * text for each outcome.
 */
using IxdeTec.Client.LinkIntegration;
using System;

namespace IxdeTec.Transmission.Client.DomainEntities.LinkIntegration;

public record UpsertLinkIntegrationData(Guid? LinkInstallationId,
                                        LinkIntegrationStatus Status,
                                        string ErrorText)
{
    #region Record methods

    /// <summary>
    /// Needs a known installation id and always stores an empty error text.
    /// </summary>
    public static UpsertLinkIntegrationData Success(Guid installationId)
    {
        return new UpsertLinkIntegrationData(installationId,
                                             LinkIntegrationStatus.Success,
                                             string.Empty);
    }

    /// <summary>
    /// Unlike Success, the installation id may be null here, and the message becomes the stored
    /// error text.
    /// </summary>
    public static UpsertLinkIntegrationData Failure(Guid? installationId,
                                                    string errorMessage)
    {
        return new UpsertLinkIntegrationData(installationId,
                                             LinkIntegrationStatus.Failure,
                                             errorMessage);
    }

    #endregion
}
