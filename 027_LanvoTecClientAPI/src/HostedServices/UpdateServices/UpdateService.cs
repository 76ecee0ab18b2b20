/*
 * Runs a background loop that, once the stored installation reports a Windows OS, repeatedly asks
 * the server for service version orders, downloads their installers and runs an external updater
 * for each update. Each cycle first records the result the last updater run left in the status
 * JSON file, then retries a stored unfinished order, then fetches and stores a new order,
 * reporting each stage back to the server. The status file is the shared channel with the updater
 * process: a NotInitialized state is written before the process starts, and the file is polled
 * until that state changes. Repositories and server-facing services come from a fresh DI scope per
 * operation. Cycles are spaced by an hour after success, 30 seconds after an error, or until
 * UpdateSynchronizer signals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Utils;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Model.Dto;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Data.Common;
using LanvoTec.Data.Common.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.HostedServices.UpdateServices
{
    public class UpdateService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Completing its task ends the wait between update cycles early; see the race at the end
        /// of ExecuteAsync.
        /// </summary>
        private readonly UpdateSynchronizer _updateSynchronizer;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILogger<UpdateService> _logger;

        public UpdateService(IServiceProvider serviceProvider, UpdateSynchronizer updateSynchronizer, IJsonSerializer jsonSerializer, ILogger<UpdateService> logger)
        {
            _serviceProvider = serviceProvider;
            _updateSynchronizer = updateSynchronizer;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yields at once so the host can finish starting this service without waiting on any
            // of the loop's work.
            await Task.Yield();
            // Set once a Windows installation with an OS type has been found; later cycles skip
            // the installation check and its 60-second delay.
            bool installationExits = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan waitTime;
                try
                {
                    if (!installationExits)
                    {
                        // Each pass without a usable installation waits 60 seconds here; the
                        // continue below returns straight to this delay rather than to the longer
                        // wait at the end of the loop.
                        await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                        Installation installation = await CheckInstallation();
                        if (installation != null)
                        {
                            // Any other OS type breaks out of the loop, so ExecuteAsync returns
                            // and no further updates run for the life of the host.
                            if (installation.OsType != "Windows") 
                            {
                                _logger.LogWarning("Automatic update is not support for os " + installation.OsType);
                                break;
                            }
                            installationExits = true;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // The status file must exist because ParseUpdateFile reads it without
                    // checking; a newly created file is empty and parses as null.
                    CreateUpdateFileIfNotExists();
                    // Order matters: the previous updater run's result is recorded first, then a
                    // stored unfinished order is retried, and only then is the server asked for a
                    // new one.
                    await CheckPreviousUpdate(stoppingToken);
                    await CheckForUnfinishedUpdates(stoppingToken);
                    ServiceVersionOrderResponse serviceVersionOrderResponse = await CheckForNewUpdates(stoppingToken);
                    if (serviceVersionOrderResponse != null)
                    {
                        using IServiceScope scope = _serviceProvider.CreateScope();
                        UpdateRepository updateRepository = scope.ServiceProvider.GetRequiredService<UpdateRepository>();
                        ServiceVersionOrder serviceVersionOrder =
                            await updateRepository.AddServiceVersionOrder(serviceVersionOrderResponse, stoppingToken);
                        // The order is saved locally before ReceivedOnClient is reported, so if a
                        // later step fails the stored order still carries its retry count and
                        // error.
                        await ReportServiceVersionOrderUpdate(serviceVersionOrder.ServiceVersionOrderId, OrderStatus.ReceivedOnClient, "", stoppingToken);
                        await DownloadAndInstallUpdates(scope, serviceVersionOrder, stoppingToken);
                    }
                    else
                    {
                        _logger.LogInformation("No new updates available");
                    }
                    // An hour passes before the next cycle after a normal run; any exception,
                    // including the rethrow from DownloadAndInstallUpdates, lands in the catch and
                    // shortens this to 30 seconds.
                    waitTime = TimeSpan.FromHours(1);
                }
                catch (Exception e)
                {
                    waitTime = TimeSpan.FromSeconds(30);
                    _logger.LogError(e, "Exception when running update service.");
                }
                // TotalMinutes logs 60 after a normal cycle and 0.5 after an error.
                _logger.LogInformation($"Waiting {waitTime.TotalMinutes} minutes before new update cycle.");
                // The linked source lets the delay be cancelled either by host shutdown or by the
                // Cancel call below once the synchronizer's task wins the race.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // WhenAny does not throw for a cancelled delay, so shutdown simply completes the
                // wait and the loop condition then ends the loop.
                await Task.WhenAny(Task.Delay(waitTime, linkedCts.Token), _updateSynchronizer.GetNewTask());
                // Cancels a still-pending delay after an early signal so its timer does not keep
                // running.
                linkedCts.Cancel();
            }
        }

        /// <summary>
        /// Sends an order's status and error text to the server through IServiceVersionOrderService
        /// in its own scope; failures propagate to the caller.
        /// </summary>
        private async Task ReportServiceVersionOrderUpdate(Guid serviceVersionOrderId, OrderStatus orderStatus, string error = "", CancellationToken cancellationToken = default(CancellationToken))
        {
            using var scope = _serviceProvider.CreateScope();
            _logger.LogDebug( $"Updating status to server for service version order id {serviceVersionOrderId} to status {Enum.GetName(typeof(OrderStatus), orderStatus)}");
            IServiceVersionOrderService orderService =
                scope.ServiceProvider.GetRequiredService<IServiceVersionOrderService>();
            UpdateServiceVersionOrder updateServiceVersionOrder = new UpdateServiceVersionOrder
            {
                OrderStatus = orderStatus,
                Error = error
            };
            await orderService.UpdateServiceVersionOrderStatus(serviceVersionOrderId, updateServiceVersionOrder, cancellationToken);
            _logger.LogDebug("Successfully updated status.");
        }

        /// <summary>
        /// Runs one stored order through download, install and cleanup, saving progress through the
        /// repository of the caller's scope so the entities it changes are saved by that same
        /// repository.
        /// </summary>
        private async Task DownloadAndInstallUpdates(IServiceScope scope, ServiceVersionOrder serviceVersionOrder,
            CancellationToken stoppingToken)
        {
            // Tracks the last stage reported successfully, so a failure is reported with the stage
            // reached plus the exception message.
            OrderStatus orderStatus = OrderStatus.ReceivedOnClient;
            UpdateRepository updateRepository = scope.ServiceProvider.GetRequiredService<UpdateRepository>();
            try
            {
                // Each of these Where queries is deferred and evaluated when enumerated, so it
                // sees the InstallerPath and Finished values set by the steps in between.
                var updatesWithoutInstaller = serviceVersionOrder.Updates.Where(x => x.InstallerPath == null);
                if (updatesWithoutInstaller.Any())
                {
                    await DownloadInstallers(scope, updatesWithoutInstaller, updateRepository, stoppingToken);
                    await Task.Delay(1000);
                }
                // Updates whose type was not "Web" keep a null InstallerPath, so they are left out
                // here and the order can still be reported Completed.
                var notInstalled = serviceVersionOrder.Updates.Where(x => x.InstallerPath != null && !x.Finished);
                _logger.LogDebug("Updating services: " + string.Join(", ", notInstalled.Select(x => x.ServiceName + " " + x.Version)));
                await ReportServiceVersionOrderUpdate(serviceVersionOrder.ServiceVersionOrderId, OrderStatus.InstallersDownloaded, "", stoppingToken);
                orderStatus = OrderStatus.InstallersDownloaded;
                await UpdateServices(notInstalled, updateRepository, stoppingToken);
                await ReportServiceVersionOrderUpdate(serviceVersionOrder.ServiceVersionOrderId, OrderStatus.Completed, "", stoppingToken);
                orderStatus = OrderStatus.Completed;
                // Evaluated after UpdateServices, this includes the updates just installed, so
                // their installers are deleted along with those of earlier runs; a failed delete
                // is only logged.
                var oldUpdates = serviceVersionOrder.Updates.Where(x => x.InstallerPath != null && x.Finished);
                foreach (var oldUpdate in oldUpdates)
                {
                    try
                    {
                        File.Delete(oldUpdate.InstallerPath);
                    }
                    catch(Exception e)
                    {
                        _logger.LogError("Error when trying to delete installer {installer}: {error}", oldUpdate.InstallerPath, e.Message);
                    }
                }
                // Reached only when every step above succeeded.
                serviceVersionOrder.Finished = true;
                await updateRepository.SaveChanges();
            }
            catch (Exception e)
            {
                // On failure the error is reported at the last reached stage, RetryCount and
                // ErrorText are saved, and a wrapped exception is rethrown so the cycle takes the
                // 30-second retry path; after ten failures CheckForUnfinishedUpdates abandons the
                // order.
                var serviceNames = serviceVersionOrder.Updates.Select(x => x.ServiceName);
                await ReportServiceVersionOrderUpdate(serviceVersionOrder.ServiceVersionOrderId, orderStatus, e.Message, stoppingToken);
                serviceVersionOrder.RetryCount++;
                serviceVersionOrder.ErrorText = e.Message;
                await updateRepository.SaveChanges();
                throw new Exception($"Error: {e.Message} when trying to update service(s): {string.Join(", ", serviceNames)} " +
                    $"for service version order with id {serviceVersionOrder.ServiceVersionOrderId}", e);
            }
        }

        /// <summary>
        /// Reads the installed services from the local installation record and asks the server for
        /// a new order covering them; the caller treats a null response as no new updates.
        /// </summary>
        private async Task<ServiceVersionOrderResponse> CheckForNewUpdates(CancellationToken stoppingToken)
        {
            using var scope = _serviceProvider.CreateScope();
            var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
            var installation = await installationRepository.GetInstallation();
            var serviceInformation = await installationRepository.GetServices();
            _logger.LogDebug("Installation has services " + string.Join(", ", serviceInformation.Select(x => x.ServiceName + " " + x.Version)));
            _logger.LogInformation("Checking for updates on server.");
            return await FetchNewUpdates(scope, installation, serviceInformation, stoppingToken);
        }

        private async Task CheckForUnfinishedUpdates(CancellationToken stoppingToken)
        {
            using IServiceScope scope = _serviceProvider.CreateScope();
            UpdateRepository updateRepository = scope.ServiceProvider.GetRequiredService<UpdateRepository>();
            ServiceVersionOrder unfinishedServiceVersionOrder = await updateRepository.GetUnfinishedServiceVersionOrder();
            if (unfinishedServiceVersionOrder != null)
            {
                // RetryCount grows by one per failed attempt in DownloadAndInstallUpdates, so an
                // order that has failed ten times is dropped here instead of retried.
                if (unfinishedServiceVersionOrder.RetryCount >= 10)
                {
                    _logger.LogWarning($"Exceeded maximum retry count for service version order with id {unfinishedServiceVersionOrder.ServiceVersionOrderId}. " +
                        $"The service version order will not be retried");
                    // Only updates that got an installer have a file to delete.
                    foreach (var oldUpdate in unfinishedServiceVersionOrder.Updates.Where(x => x.InstallerPath != null))
                    {
                        try
                        {
                            File.Delete(oldUpdate.InstallerPath);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("Error when trying to delete installer {installer}: {error}", oldUpdate.InstallerPath, e.Message);
                        }
                    }
                    // The order is removed locally before the server is told, and it is reported
                    // as Completed carrying the last stored error text.
                    await updateRepository.RemoveServiceVersionOrder(unfinishedServiceVersionOrder);
                    await ReportServiceVersionOrderUpdate(unfinishedServiceVersionOrder.ServiceVersionOrderId, OrderStatus.Completed,
                         "Exceeded retry count with error: " + unfinishedServiceVersionOrder.ErrorText, stoppingToken);
                    return;
                }
                // Otherwise the stored order is retried; updates already marked Finished are
                // skipped and installers already downloaded are reused.
                await DownloadAndInstallUpdates(scope, unfinishedServiceVersionOrder, stoppingToken);
            }
        }

        /// <summary>
        /// Returns null until the installation record exists and has its OS type filled in; the
        /// caller then tries again after another 60 seconds.
        /// </summary>
        private async Task<Installation> CheckInstallation()
        {
            using var scope = _serviceProvider.CreateScope();
            var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
            var installation = await installationRepository.GetInstallation();
            if (installation == null || installation.OsType == null)
            {
                _logger.LogDebug("Installation is not initialized and runtime information is not set. Waiting 60 seconds before retrying update.");
                return null;
            }
            return installation;
        }

        /// <summary>
        /// Applies the result the updater left in the status file to the matching Update record.
        /// The file is not emptied here, so the same state is read again on each cycle until
        /// UpdateServices overwrites it.
        /// </summary>
        private async Task CheckPreviousUpdate(CancellationToken cancellationToken)
        {
            using IServiceScope scope = _serviceProvider.CreateScope();
            UpdateRepository updateRepository = scope.ServiceProvider.GetRequiredService<UpdateRepository>();
            UpdateState updateState = await ParseUpdateFile(cancellationToken);
            if (updateState is null)
            {
                _logger.LogDebug(GetUpdateStatusFileLocation() + " is empty.");
                return;
            }

            _logger.LogInformation("Checking if previous update finished.");
            // Any status other than Success, including NotInitialized, is treated as an error.
            if (updateState.UpdateStatus != UpdateStateEnum.Success)
            {
                _logger.LogWarning("Last update resulted in error: " + updateState.Error);
                var update = await updateRepository.GetUpdate(updateState.ServiceName, updateState.Version);
                if (update != null)
                {
                    update.Error = updateState.Error;
                }
                else
                {
                    // No stored record matches this service and version, so one is created from
                    // the file; Finished comes out false because this branch only runs for
                    // non-Success states.
                    update = new Update
                    {
                        Version = updateState.Version,
                        ServiceName = updateState.ServiceName,
                        Error = updateState.Error,
                        Finished = updateState.UpdateStatus == UpdateStateEnum.Success
                    };
                    await updateRepository.AddUpdate(update);
                }
                await updateRepository.SaveChanges();
                return;
            }

            if (updateState.UpdateStatus == UpdateStateEnum.Success)
            {
                _logger.LogInformation("Previous update resulted in success for service " + updateState.ServiceName + " with version " + updateState.Version);
                var update = await updateRepository.GetUpdate(updateState.ServiceName, updateState.Version);
                if (update is not null)
                {
                    update.Finished = true;
                }
                await updateRepository.SaveChanges();
            }
        }

        /// <summary>
        /// Downloads each installer in turn and saves after every successful download, so
        /// installers already fetched are kept if a later download throws.
        /// </summary>
        private async Task DownloadInstallers(IServiceScope scope, IEnumerable<Update> updates, UpdateRepository updateRepository, CancellationToken cancellationToken)
        {
            foreach (var update in updates)
            {
                _logger.LogInformation("Trying to download installer for service " + update.ServiceName + " with link " + update.SetUpLink);
                IDownloadInstallerService downloadService = scope.ServiceProvider.GetRequiredService<IDownloadInstallerService>();
                // For example, service "Billing" with version "2.1.0" gives
                // Installers/Billing-2.1.0.Installer.exe under the content root.
                var installerPath = GetInstallerPath(update.ServiceName, update.Version);
                if (update.Type == "Web")
                {
                    await downloadService.DownloadInstallerToDisk(update.SetUpLink, installerPath, cancellationToken);
                    update.InstallerPath = installerPath;
                    await updateRepository.SaveChanges();
                    _logger.LogInformation("Finished downloading installer for service " + update.ServiceName);
                }
                else
                {
                    _logger.LogWarning("Got installer with type " + update.Type + ", the client cannot fetch this installer.");
                }
            }
        }

        /// <summary>
        /// Runs the external updater for one update at a time and waits for it, so the next update
        /// starts only after the previous one reports a result.
        /// </summary>
        private async Task UpdateServices(IEnumerable<Update> updates, UpdateRepository updateRepository,
            CancellationToken cancellationToken)
        {
            foreach (var update in updates)
            {
                var installerPath = update.InstallerPath;
                _logger.LogInformation($"Trying to update service {update.ServiceName} with installer {installerPath}");
                // The updater is copied to Updater_Temp and started from there.
                CopyUpdater();
                // Writing NotInitialized to the status file before starting the process gives the
                // polling loop below the state it waits to see change.
                UpdateState updateState = new UpdateState
                {
                    Error = "",
                    ExitCode = 0,
                    UpdateStatus = UpdateStateEnum.NotInitialized,
                    ServiceName = update.ServiceName,
                    Version = update.Version
                };
                string updateStatusFileLocation = GetUpdateStatusFileLocation();
                string serializedUpdateState = _jsonSerializer.Serialize(updateState);
                await File.WriteAllTextAsync(updateStatusFileLocation, serializedUpdateState, default(CancellationToken));
                CreateUpdateLogFile();
                // The updater gets the status file, installer and log paths as quoted arguments
                // and runs with the parent of the current directory as its working directory.
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = GetTempUpdaterFilePath(),
                        Arguments = ParseArguments(updateStatusFileLocation, installerPath, GetUpdateLogFileLocation()),
                        WorkingDirectory = Directory.GetParent(Directory.GetCurrentDirectory()).FullName
                    }
                };
                process.Start();
                _logger.LogInformation($"Update started for service {update.ServiceName} with installer {installerPath}");
                // Polls the file every 30 seconds; the loop ends only when the state leaves
                // NotInitialized or cancellation is seen at the check, while cancellation during
                // the delay throws instead.
                while (updateState.UpdateStatus == UpdateStateEnum.NotInitialized && !cancellationToken.IsCancellationRequested)
                { 
                    _logger.LogDebug("Waiting 30 seconds before checking update status.");
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                    updateState = await ParseUpdateFile(cancellationToken);
                }
                if (updateState.UpdateStatus == UpdateStateEnum.Success)
                {
                    update.Finished = true;
                    await updateRepository.SaveChanges();
                    _logger.LogInformation($"Update {update.ServiceName} to version {update.Version} completed successfully");
                    continue;
                }
                // Still NotInitialized here means the loop stopped on cancellation; the error is
                // saved and the loop moves on to the next update without throwing.
                if(updateState.UpdateStatus == UpdateStateEnum.NotInitialized)
                {
                    update.Error = "Update could not be finished because cancellation was requested.";
                    await updateRepository.SaveChanges();
                    continue;
                }
                // Any other status is a failure: the updater's error is stored and the exception
                // stops the remaining updates and reaches the catch in DownloadAndInstallUpdates.
                update.Error = updateState.Error;
                await updateRepository.SaveChanges();
                throw new Exception($"Error when updating service {update.ServiceName} to version {update.Version}: ExitCode: {updateState.ExitCode} Message: {update.Error}");
            }
        }

        /// <summary>
        /// Wraps each path in double quotes so a path with spaces stays one argument; a null path
        /// becomes an empty quoted argument. Paths A, B and C give "A" "B" "C".
        /// </summary>
        public string ParseArguments(string? updateStatusFileLocation, string? installerLocation, string updateLogFileLocation)
        {
            string arguments = "\"" + updateStatusFileLocation + "\" \"" + installerLocation + "\" \"" + updateLogFileLocation + "\"";
            _logger.LogDebug("Sending arguements: " + arguments + " to updater");
            return arguments;
        }

        /// <summary>
        /// Returns null for an empty file, which is how CreateUpdateFileIfNotExists leaves a new
        /// one; a missing file makes File.ReadAllTextAsync throw.
        /// </summary>
        public async Task<UpdateState?> ParseUpdateFile(CancellationToken cancellationToken)
        {
            string updateFileLocation = GetUpdateStatusFileLocation();
            var text = await File.ReadAllTextAsync(updateFileLocation, cancellationToken);
            _logger.LogDebug("Parsing update file with text: " + text);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var updateState = _jsonSerializer.Deserialize<UpdateState>(text);
            return updateState;
        }

        /// <summary>
        /// Builds the request from the installation's OS info and the installed service versions
        /// and sends it through IServiceVersionOrderService.
        /// </summary>
        private async Task<ServiceVersionOrderResponse> FetchNewUpdates(IServiceScope scope, Installation? installation,
            IEnumerable<ServiceVersion>? serviceInformation, CancellationToken cancellationToken)
        {
            // Bitness is sent in lower case, so "X64" becomes "x64".
            OperatingSystemInfoDto operatingSystemInfo = new OperatingSystemInfoDto
            {
                Bitness = installation.OsArch.ToLower(),
                Description = installation.OsDescription,
                Type = installation.OsType
            };
            IEnumerable<ServiceVersionShoreDto> serviceVersionDto = serviceInformation.Select(ser => new ServiceVersionShoreDto { ServiceName = ser.ServiceName, Version = ser.Version });
            ServiceVersionOrderRequest serviceVersionOrderRequest = new ServiceVersionOrderRequest
            {
                OsInfo = operatingSystemInfo,
                ServiceInfo = serviceVersionDto
            };
            IServiceVersionOrderService serviceVersionOrder = scope.ServiceProvider.GetRequiredService<IServiceVersionOrderService>();
            var serviceVersionOrderResponse = await serviceVersionOrder.GetNewServiceVersionOrders(serviceVersionOrderRequest, cancellationToken);
            return serviceVersionOrderResponse;
        }

        private string GetInstallerPath(string serviceName, string serviceVersion)
        {
            // CreateDirectory returns the existing directory when it is already there, so this
            // also makes sure the Installers folder exists before a download.
            var dirInfo = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Program.GetContentRoot(), "Installers"));
            return System.IO.Path.Combine(dirInfo.FullName, $"{serviceName}-{serviceVersion}.Installer.exe");
        }
        /// <summary>
        /// Points at the copy made by CopyUpdater, not at the executable in the Updater folder.
        /// </summary>
        public string GetTempUpdaterFilePath()
        {
            return System.IO.Path.Combine(Program.GetContentRoot(), "Updater_Temp", "LanvoTec.Updater.exe");
        }
        public void CopyUpdater()
        {
            var updaterDirPath = Path.Combine(Program.GetContentRoot(), "Updater");
            var tempUpdaterDirPath = Path.Combine(Program.GetContentRoot(), "Updater_Temp");
            DirectoryUtils.DirectoryCopy(updaterDirPath, tempUpdaterDirPath);
        }

        public void CreateUpdateFileIfNotExists()
        {
            var path = GetUpdateStatusFileLocation();
            if (!File.Exists(path))
            {
                // The using disposes the stream at once so the empty file is not held open.
                using var f = File.Create(path);
            }
        }
        public string GetUpdateLogFileLocation()
        {
            return Path.Combine(Program.GetContentRoot(), "UpdateLog.log");
        }
        public void CreateUpdateLogFile()
        {
            var path = GetUpdateLogFileLocation();
            if (!File.Exists(path))
            {
                using var f = File.Create(path);
            }
        }
        /// <summary>
        /// The JSON file shared with the updater process: written before each run and read to learn
        /// its result.
        /// </summary>
        public string GetUpdateStatusFileLocation()
        {
            return Path.Combine(Program.GetContentRoot(), "UpdateStatus.Json");
        }
    }
}
