/*
 * Contract for reading and writing link integration data. Reads are keyed by installation id and
 * may yield null, while upserts return a DotNext Result wrapping a bool, so a failure can come
 * back as a value.
 */
using IxdeTec.Transmission.Client.DomainEntities.LinkIntegration;
using DotNext;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Link.LinkIntegration;

public interface ILinkIntegrationService
{
    Task<GetLinkIntegrationData?> GetLinkIntegrationDataAsync(Guid linkInstallationId,
                                                              CancellationToken cancellationToken);

    Task<Result<bool>> UpsertLinkIntegrationDataAsync(UpsertLinkIntegrationData upsertLinkIntegrationData,
                                                      CancellationToken cancellationToken);
}
