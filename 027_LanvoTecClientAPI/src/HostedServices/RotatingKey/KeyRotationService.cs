/*
 * Keeps the installation's rotating ML-KEM key pair current, checking once an hour. Each pass
 * loads the installation, waiting 60 seconds instead while it or its OsType is missing.
 * ValidateRotatingKey then decides between generating a new pair, resending the newest unsent
 * public key, or doing nothing. A new pair is stored first, then its public key is sent to the
 * server and the key is marked as sent. Every step resolves repositories from short-lived scopes,
 * and any exception is logged so the loop carries on at the next pass.
 */
using LanvoTec.Client.API.HostedServices.RotatingKey;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Utils;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.Client.API.HostedServices.RotatingKey
{
    using RotatingKey = LanvoTec.Client.API.Infrastructure.Entities.RotatingKey;

    public class KeyRotationService : BackgroundService
    {
        private readonly ILogger<KeyRotationService> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly TimeSpan _delayTimeSpan = TimeSpan.FromMinutes(60);
        private readonly int _keyRotationIntervalDays = 30;


        public KeyRotationService(ILogger<KeyRotationService> logger, IServiceProvider serviceProvider, IOptions<ApplicationOptions> applicationOptions, IConfiguration configuration)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;

            // The interval comes from ApplicationOptions when that value is non-null, otherwise
            // from the "KeyRotationIntervalInDays" setting with 30 as the default; the field
            // initializer is always overwritten here.
            _keyRotationIntervalDays = applicationOptions.Value?.KeyRotationIntervalInDays ?? configuration.GetValue<int>("KeyRotationIntervalInDays", 30);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();
            _logger.LogInformation("Starting key rotation check service.");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var installation = await GetInstallation();
                    if (installation == null)
                    {
                        _logger.LogDebug("Installation is not initialized and runtime information is not set. Waiting 60 seconds before retrying update.");
                        await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                        continue;
                    }

                    // Check if there is key rotation is needed
                    var (needRotation, needsPublicKeySend, lastRotatingKey) = ValidateRotatingKey(installation);
                    if (needRotation)
                    {
                        // Logs the newest key's creation time, which is null when there are no
                        // keys.
                        _logger.LogDebug("Last key rotation date: {LastKeyCreatedAt}. Key rotation started.", installation.RotatingKeys.OrderBy(x => x.CreatedAt).LastOrDefault()?.CreatedAt);

                        var rotatingKeyType = RotatingKeyType.MLKEM768;
                        var (privateKey, publicKey) = CryptographyUtils.GenerateMLKemKeys();

                        using var scope = _serviceProvider.CreateScope();
                        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                        // Stored before sending, so if the send throws the key stays unsent; the
                        // next pass finds a fresh key that is not yet due, and the else branch
                        // resends it.
                        var newRotatingKey = await installationRepository.AddRotatingKey(privateKey, publicKey, rotatingKeyType);
                        await SendRotatingPublicKeyToServer(newRotatingKey);
                        await installationRepository.SetRotatingPublicKeySentToServer(newRotatingKey.Id);

                        _logger.LogInformation("Key rotation completed.");
                    }
                    // if last rotating key is not sent to server, send it
                    else if (!needsPublicKeySend && lastRotatingKey is not null)
                    {
                        _logger.LogDebug("Rotating public key hasn't been sent to server yet. Starting sending public key to server.");
                        using var scope = _serviceProvider.CreateScope();
                        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                        await SendRotatingPublicKeyToServer(lastRotatingKey);
                        await installationRepository.SetRotatingPublicKeySentToServer(lastRotatingKey.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred while performing key rotation.");
                }

                // Runs after both success and failure, so a failing pass is retried one hour
                // later.
                await Task.Delay(_delayTimeSpan, stoppingToken);
            }
        }

        private async Task<Installation> GetInstallation()
        {
            using var scope = _serviceProvider.CreateScope();
            var featureRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

            var installation = await featureRepository.GetInstallation();

            // A missing OsType counts as not initialized, the same as having no installation.
            if (installation == null || installation.OsType == null)
            {
                return null;
            }

            return installation;
        }

        private (bool needRotation, bool needsPublicKeySend, RotatingKey? rotationKey) ValidateRotatingKey(Installation installation)
        {
            // With no keys yet, rotation is requested at once and no key is returned.
            if (installation.RotatingKeys.Count == 0)
            {
                return (true, false, null);
            }

            var lastRotationKey = installation.RotatingKeys.OrderBy(x => x.CreatedAt).Last();
            // Compares the key's age in fractional days with the interval: with 30 days, a key
            // 29.5 days old is kept and one 30.0 days old is rotated.
            var needsRotation = (DateTime.UtcNow - lastRotationKey.CreatedAt).TotalDays >= _keyRotationIntervalDays;
            var needsPublicKeySend = lastRotationKey.PublicKeySentToServer;

            return (needsRotation, needsPublicKeySend, lastRotationKey);
        }

        private async Task SendRotatingPublicKeyToServer(RotatingKey rotatingKey)
        {
            using var scope = _serviceProvider.CreateScope();
            var runtimeInformationShoreReportService = scope.ServiceProvider.GetService<IRuntimeInformationShoreReportService>();
            // Sends the key's id, its type name as text, such as "MLKEM768", and the public key.
            await runtimeInformationShoreReportService.SendRotatingPublicKey(rotatingKey.Id, rotatingKey.Type.ToString(), rotatingKey.PublicKey);
        }
    }
}
