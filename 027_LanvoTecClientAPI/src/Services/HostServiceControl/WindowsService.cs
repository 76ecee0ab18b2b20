/*
 * Starts, stops and restarts Windows services by name through ServiceController, reporting success
 * as a bool instead of throwing. Restart runs Stop, an 8-second pause, then Start, each bounded by
 * the same wait time (120 seconds unless given). Start and Stop return early when the service is
 * already in, or moving toward, the target state. Otherwise they issue the command and poll
 * through WaitForStatus. When a stop times out, KillService looks up the service's process id
 * through WMI and kills that process tree.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.HostServiceControl
{
  [System.Runtime.Versioning.SupportedOSPlatform("windows")]
  public class WindowsService : IWindowsService
  {
    private static readonly TimeSpan _defaultWaitTime = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan _defaultWaitOnRestart = TimeSpan.FromSeconds(8);

    private readonly ILogger<WindowsService> _logger;

    public WindowsService(ILogger<WindowsService> logger)
    {
      _logger = logger;
    }

    public async Task<bool> Restart(string serviceName, CancellationToken cancellationToken)
    {
      return await Restart(serviceName, _defaultWaitTime, cancellationToken);
    }

    /// <summary>
    /// Returns true only when both halves succeed, and Start is still attempted after a failed
    /// Stop. Cancelling the token during the pause throws OperationCanceledException, which the
    /// catch turns into false.
    /// </summary>
    public async Task<bool> Restart(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
    {
      _logger.LogInformation("Restarting service {service}", serviceName);
      try
      {
        var stopped = await Stop(serviceName, waitTime, cancellationToken);
        await Task.Delay(_defaultWaitOnRestart, cancellationToken);
        var started = await Start(serviceName, waitTime, cancellationToken);
        return stopped && started;
      }
      catch (Exception e)
      {
        _logger.LogError("Failed to restart service {service} with exception: {error}", serviceName, e.Message);
      }
      return false;
    }

    public async Task<bool> Start(string serviceName, CancellationToken cancellationToken)
    {
      return await Start(serviceName, _defaultWaitTime, cancellationToken);
    }

    public async Task<bool> Start(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
    {
      _logger.LogInformation("Starting service {service}", serviceName);
      try
      {
        using ServiceController sc = new ServiceController(serviceName);

        // A StartPending service counts as success without waiting for it to reach Running.
        if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
        {
          _logger.LogInformation("Service {service} is already in state {status}", serviceName, sc.Status);
          return true;
        }

        sc.Start();
        var isReady = await WaitForStatus(sc, ServiceControllerStatus.Running, waitTime, cancellationToken);

        if (isReady)
        {
          _logger.LogInformation("Service {service} is Running", serviceName);
          return true;
        }
        else
        {
          _logger.LogError("Service {service} Failed to start", serviceName);
        }
      }
      catch (Exception e)
      {
        _logger.LogError("Service {service} failed to start with exception: {error}", serviceName, e.Message);
      }
      return false;
    }

    public async Task<bool> Stop(string serviceName, CancellationToken cancellationToken)
    {
      return await Stop(serviceName, _defaultWaitTime, cancellationToken);
    }

    public async Task<bool> Stop(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
    {
      _logger.LogInformation("Stopping service {service}", serviceName);
      try
      {
        using ServiceController sc = new ServiceController(serviceName);
        // Likewise, StopPending counts as stopped without waiting.
        if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
        {
          _logger.LogInformation("Service {service} is already in state {status}", serviceName, sc.Status);
          return true;
        }

        sc.Stop();
        var isClosed = await WaitForStatus(sc, ServiceControllerStatus.Stopped, waitTime, cancellationToken);
        if (isClosed)
        {
          _logger.LogInformation("Service {service} is stopped", serviceName);
          return true;
        }
        else
        {
          // Reached only after the wait timed out or was cancelled. A false result from
          // KillService falls through to the final return false.
          if (KillService(sc))
            return true;
        }
      }
      catch (Exception e)
      {
        _logger.LogError("Failed to stop service {service} with exception: {error}", serviceName, e.Message);
      }
      return false;
    }

    private bool KillService(ServiceController sc)
    {
      // Refresh picks up a stop that completed just after the wait ended, avoiding an unneeded
      // kill.
      sc.Refresh();
      if (sc.Status == ServiceControllerStatus.Stopped)
      {
        return true;
      }

      _logger.LogInformation("Force stop service {service} (KILL)", sc.ServiceName);
      try
      {
        using ManagementObject mo = new ManagementObject("Win32_Service.Name='" + sc.ServiceName + "'");
        mo.Get();
        // ProcessId comes from the WMI Win32_Service instance, and Kill(true) also ends that
        // process's child processes.
        int processId = Convert.ToInt32(mo["ProcessId"]);
        using Process process = Process.GetProcessById(processId);

        process.Kill(true);

        _logger.LogInformation("Force stopped service {service} with process Id {processid}", sc.ServiceName, processId);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError("Failed to force stop service {service} with exception {error}", sc.ServiceName, e.Message);
        return false;
      }
    }

    /// <summary>
    /// Returns true once the status is reached, and false on timeout or caller cancellation; only
    /// the timeout case logs a warning. Any exception other than the per-slice timeout is logged
    /// and rethrown to the caller's catch.
    /// </summary>
    private async Task<bool> WaitForStatus(ServiceController sc, ServiceControllerStatus status, TimeSpan timeout, CancellationToken cancellationToken)
    {
      sc.Refresh();
      if (sc.Status == status)
      {
        return true;
      }

      _logger.LogDebug("Wait for status {status} for service {service}", status, sc.ServiceName);

      // Each blocking wait lasts 500 ms on a thread-pool thread, and the token is checked only
      // between slices. A 120-second timeout is about 240 attempts and may overrun by up to one
      // slice.
      TimeSpan checkTimeout = TimeSpan.FromMilliseconds(500);
      using var timeoutSource = new CancellationTokenSource(timeout);
      using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

      while (!linkedToken.IsCancellationRequested)
      {
        try
        {
          await Task.Run(() =>
          {
            sc.WaitForStatus(status, checkTimeout);
          });
        }
        catch (System.ServiceProcess.TimeoutException)
        {
          // A slice ending without the status just loops, and the loop condition decides whether
          // time is left.
          continue;
        }
        catch (Exception e)
        {
          _logger.LogError("ServiceController WaitForStatus Exception: {error}", e.Message);
          throw;
        }

        return true;
      }

      if (timeoutSource.IsCancellationRequested)
      {
        sc.Refresh();
        _logger.LogWarning("Timeout waiting for service {service} to get state {waitstatus}. Current Status: {status}", sc.ServiceName, status, sc.Status);
        return false;
      }

      return false;
    }
  }
}
