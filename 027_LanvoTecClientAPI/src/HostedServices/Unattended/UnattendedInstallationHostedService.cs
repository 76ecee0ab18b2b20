/*
 * Registers the installation without user input, using an activation code left in a file. While no
 * installation is stored, each pass looks for the "InstallationActivation" file in the working
 * directory. If the file holds a code, the code, the host name and a newly generated password go
 * to the activation service, and the answer is stored as the installation. Once the file is
 * handled it is deleted and the loop ends; otherwise the pass waits 10 minutes. An existing
 * installation ends the loop at once.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.UnattendedInstallation;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text;

namespace LanvoTec.Client.API.HostedServices.Unattended;

public class UnattendedInstallationHostedService : BackgroundService
{
    /// <summary>
    /// Relative path, so it resolves against the process's current working directory.
    /// </summary>
    private const string _hashFilePath = "InstallationActivation";

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UnattendedInstallationHostedService> _logger;
    private readonly TimeSpan _waitTimeSpan;

    public UnattendedInstallationHostedService(IServiceProvider serviceProvider, ILogger<UnattendedInstallationHostedService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        // Pause between passes while no activation code is found, or after an error.
        _waitTimeSpan = TimeSpan.FromMinutes(10);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();

        while (!stoppingToken.IsCancellationRequested)
        {
            // Checked first on every pass, so an installation created by other means also stops
            // this service.
            var hasInstallation = await CheckInstallationExist();
            if (hasInstallation)
            {
                break;
            }

            try
            {
                _logger.LogInformation("Checking if registration with activation code can be performed");
                if (new FileInfo(_hashFilePath).Exists)
                {
                    using (var hashFileStream = File.OpenRead(_hashFilePath))
                    using (var hashReader = new StreamReader(hashFileStream))
                    {
                        var activationCode = await hashReader.ReadToEndAsync();

                        if (!string.IsNullOrEmpty(activationCode))
                        {
                            _logger.LogInformation("Activation code was found. Registering the installation");

                            using var scope = _serviceProvider.CreateScope();
                            var activator = scope.ServiceProvider.GetRequiredService<IUnattendedInstallationService>();
                            var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                            var req = new ActivateUnattendedInstallationDto
                            {
                                ActivationCode = activationCode,
                                InstallationName = installationRepository.GetComputerHostname(),
                                Password = Guid.NewGuid(),
                            };

                            var res = await activator.ActivateInstallation(req, stoppingToken);

                            // Stores the same GUID that was sent, encoded as Base64 of its UTF-8
                            // text: the 36-character form gives 36 bytes and a 48-character Base64
                            // string.
                            var passwordBytes = Encoding.UTF8.GetBytes(req.Password.ToString());

                            await installationRepository.SetInstallation(new Installation
                            {
                                Identity = res.Username.ToString(),
                                Name = res.Name,
                                Password = Convert.ToBase64String(passwordBytes),
                                InstallationId = res.InstallationId
                            });

                            _logger.LogInformation("Successfully performed registration for the installation with name {InstallationName}", res.Name);
                        }
                    }

                    // Runs after the reader's using blocks have closed the file. It also runs when
                    // the code was empty, which ends the loop with no registration.
                    File.Delete(_hashFilePath);
                    break;
                }

                _logger.LogInformation("No activation code was found, waiting {WaitTimeSpanTotalSeconds} seconds", _waitTimeSpan.TotalSeconds);
            }
            catch (Exception e)
            {
                // Logs and falls through to the 10-minute wait; an error before the delete leaves
                // the file in place for the next pass.
                _logger.LogError(e, "Something went wrong when trying to perform a registration with activation code. Waiting {WaitTimeSpanTotalSeconds} seconds before retrying", _waitTimeSpan.TotalSeconds);
            }

            await Task.Delay(_waitTimeSpan, stoppingToken);
        }
    }

    private async Task<bool> CheckInstallationExist()
    {
        using var scope = _serviceProvider.CreateScope();
        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
        var installation = await installationRepository.GetInstallation();

        return installation != null;
    }
}
