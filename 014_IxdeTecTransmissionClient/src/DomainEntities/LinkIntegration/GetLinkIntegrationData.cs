/*
 * Carries a stored link integration record: its id, vessel, link installation, status and any
 * error text.
 */
using IxdeTec.Client.LinkIntegration;
using System;

namespace IxdeTec.Transmission.Client.DomainEntities.LinkIntegration;

public record GetLinkIntegrationData(long Id,
                                     long VesselId,
                                     Guid LinkInstallationId,
                                     LinkIntegrationStatus Status,
                                     string ErrorText);
