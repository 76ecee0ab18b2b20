/*
 * Wraps two gRPC calls on the link integration client: reading the integration record for a link
 * installation, and upserting its status and error text. An RpcException is not thrown on to the
 * caller; it is logged as a warning and reported as null from the read and as a failed Result from
 * the upsert.
 */
using IxdeTec.Client.LinkIntegration;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.DomainEntities.LinkIntegration;
using DotNext;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Link.LinkIntegration;

public class LinkIntegrationService : ILinkIntegrationService
{
    private readonly IxdeTec.Client.LinkIntegration.LinkIntegration.LinkIntegrationClient _linkIntegrationClient;
    private readonly ILogger<LinkIntegrationService> _logger;

    private readonly TimeSpan _callDeadlineSeconds;

    public LinkIntegrationService(
        IxdeTec.Client.LinkIntegration.LinkIntegration.LinkIntegrationClient linkIntegrationClient,
        ILogger<LinkIntegrationService> logger,
        IOptions<TransmissionOptions> transmissionOptions)
    {
        _linkIntegrationClient = linkIntegrationClient;
        _logger = logger;
        // The deadline length comes from configuration; 600 seconds is used when the options value
        // or its setting is null.
        _callDeadlineSeconds = TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600);
    }

    public async Task<GetLinkIntegrationData?> GetLinkIntegrationDataAsync(
        Guid linkInstallationId, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _linkIntegrationClient.GetLinkIntegrationDataAsync(
                new GetLinkIntegrationDataRequest
                {
                    LinkInstallationId = linkInstallationId.ToString()
                }, deadline: DateTime.UtcNow.Add(_callDeadlineSeconds), cancellationToken: cancellationToken);
            // The returned installation id is parsed back into a Guid; a string that is not a Guid
            // throws FormatException, which this catch does not handle.
            return new GetLinkIntegrationData(
                response.Id, response.VesselId, Guid.Parse(response.LinkInstallationId),
                response.Status, response.ErrorText);
        }
        catch (RpcException e)
        {
            _logger.LogWarning("[{ClassName}] Failed to get link integration data. Status code: {StatusCode} and message: {ErrorMessage}", nameof(LinkIntegrationService), e.Status.ToString(), e.Status.Detail);
            return null;
        }
    }

    public async Task<Result<bool>> UpsertLinkIntegrationDataAsync(
        UpsertLinkIntegrationData upsertLinkIntegrationData,
        CancellationToken cancellationToken)
    {
        try
        {
            await _linkIntegrationClient.UpsertLinkIntegrationDataAsync(
                new UpsertLinkIntegrationDataRequest
                {
                    LinkInstallationId = upsertLinkIntegrationData.LinkInstallationId?.ToString() ?? string.Empty,
                    Status = upsertLinkIntegrationData.Status,
                    ErrorText = upsertLinkIntegrationData.ErrorText
                }, cancellationToken: cancellationToken);
            return Result.FromValue(true);
        }
        catch (RpcException e)
        {
            _logger.LogWarning("[{ClassName}] Failed to update link integration data. Status code: {StatusCode} and message: {ErrorMessage}", nameof(LinkIntegrationService), e.Status.ToString(), e.Status.Detail);
            // The RpcException travels inside the Result, so callers can still inspect its status.
            return Result.FromException<bool>(e);
        }
    }
}
