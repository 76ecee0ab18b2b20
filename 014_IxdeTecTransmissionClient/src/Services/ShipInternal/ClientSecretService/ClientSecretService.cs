/*
 * Reads a client's secret from the config service over gRPC and keeps retrying until a non-blank
 * value appears. Each attempt gets a client from the factory and asks for the key built from the
 * client id. A missing value throws, so the retry policy tries again after its backoff.
 */
using IxdeTec.Client.Config;
using IxdeTec.Transmission.Client.Grpc;
using LanvoTec.Utils;
using Google.Protobuf.WellKnownTypes;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.ClientSecretService;

public class ClientSecretService : IClientSecretService
{
    private IGrpcClientFactory<IxdeTec.Client.Config.Config.ConfigClient> grpcClientFactory;
    private ILogger<ClientSecretService> _logger;
    private const int _retryDelaySeconds = 10;

    public ClientSecretService(
        IGrpcClientFactory<IxdeTec.Client.Config.Config.ConfigClient> grpcClientFactory,
        ILogger<ClientSecretService> _logger
    )
    {
        this.grpcClientFactory = grpcClientFactory;
        this._logger = _logger;
    }

    public async Task<string> GetClientSecretAsync(
        string clientId,
        CancellationToken cancellationToken,
        TimeSpan callDeadline)
    {
        // For clientId "ab1" the key is "AB1_CLIENT_SECRET"; the invariant culture keeps the
        // upper-casing the same on every machine.
        var key = clientId.ToUpperInvariant() + "_CLIENT_SECRET";

        // Configured so that shouldRetry accepts every exception, with no maximum attempt count
        // and a ten-second backoff.
        var retry = new RetryPolicy<Exception>(
            operationName: "read " + key,
            logger: this._logger,
            shouldRetry: _ => true,
            maxRetryAttempts: null,
            backoffSeconds: _retryDelaySeconds
        );

        var clientSecret = await retry.ExecuteAsync(async token =>
        {
            // The client is fetched inside each attempt, so every retry asks the factory again.
            var configClient = await this.grpcClientFactory.GetClient();
            var reply = await configClient.GetConfigValueAsync(
                new GetConfigValueRequest
                {
                    Key = key
                },
                null,
                DateTime.UtcNow.Add(callDeadline),
                token
            );

            // A null reply or a blank value counts as not yet generated, and the exception hands
            // control back to the retry policy.
            if (string.IsNullOrWhiteSpace(reply?.Value))
            {
                throw new InvalidOperationException(
                    $"'{key}' is not set yet. Waiting for BranoLin.Client to generate it.");
            }

            _logger.LogInformation(
                "[{ClassName}.{MethodName}] Read client secret for clientId: {ClientId}",
                nameof(ClientSecretService), nameof(GetClientSecretAsync), clientId);
            
            return reply!.Value;
        }, cancellationToken);

        return clientSecret;
    }
}
