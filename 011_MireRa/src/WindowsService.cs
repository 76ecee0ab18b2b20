/*
 * Starts, stops and restarts Windows services by name, logging to the console and waiting a
 * bounded time for the target state. Each public call first checks that the service exists, then
 * drives a ServiceController and polls it through WaitForStatus in half-second slices until the
 * timeout or the caller's token ends the wait. A stop that does not reach Stopped falls back to
 * killing the service's process, with failure recovery switched off around the kill through
 * WindowsServiceInterop. Errors are logged and turned into a false result rather than thrown.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace MireRa
{
    [SupportedOSPlatform("windows")]
    public static class WindowsService
    {
        /// <summary>
        /// Shared by every call; setting it to false silences all Log output.
        /// </summary>
        public static bool LogToConsole = true;
        private static readonly TimeSpan _defaultWaitTime       = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan _defaultWaitOnRestart  = TimeSpan.FromSeconds(8);

        public static async Task<bool> Restart(string serviceName, CancellationToken cancellationToken)
        {
            return await Restart(serviceName, _defaultWaitTime, cancellationToken);

        }

        /// <summary>
        /// Stops the service, pauses eight seconds, then starts it. The results of Stop and Start
        /// are not checked, so this returns false only when an exception escapes, such as the delay
        /// throwing after the token is cancelled; a missing service counts as success.
        /// </summary>
        public static async Task<bool> Restart(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
        {
            Log("[{0}] Restarting service", serviceName);

            if (!ServiceExists(serviceName))
            {                
                Log("[{0}] Service does not exist", serviceName);
                return true;
            }

            try
            {
                await Stop(serviceName, waitTime, cancellationToken);

                await Task.Delay(_defaultWaitOnRestart, cancellationToken);
            
                await Start(serviceName, waitTime, cancellationToken);

                return true;
            }
            catch (Exception e)
            {
                Log("[{0}] Failed to restart service with exception: {1}", serviceName, e.Message);
            }
            return false;
        }

        public static async Task<bool> Start(string serviceName, CancellationToken cancellationToken)
        {
            return await Start(serviceName, _defaultWaitTime, cancellationToken);
        }
        
        public static async Task<bool> Start(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
        {
            // Yielding hands control back to the caller before the blocking ServiceController
            // calls run, so Program can launch every service's task before any of them does its
            // work.
            await Task.Yield();

            Log("[{0}] Starting service", serviceName);

            if (!ServiceExists(serviceName))
            {
                Log("[{0}] Service does not exist", serviceName);
                // A missing service is reported as success, so absent names never fail a batch.
                return true;
            }

            try
            {
                using var sc = new ServiceController(serviceName);

                // StartPending is accepted without waiting, so a true result does not confirm that
                // the service finished starting.
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                {
                    Log("[{0}] Service is already in state {1}", serviceName, sc.Status);
                    return true;
                }

                // If the controller cannot start the service this throws, and the catch below
                // turns that into false.
                sc.Start();

                if (WaitForStatus(sc, ServiceControllerStatus.Running, waitTime, cancellationToken))
                {
                    Log("[{0}] Service is Running", serviceName);
                    return true;
                }
                else
                {
                    Log("[{0}] Service Failed to start", serviceName);
                }
            }
            catch (Exception ex)
            {
                Log("[{0}] Service failed to start with exception: {1}", serviceName, ex.Message);               
            }
            
            return false;
        }

        public static async Task<bool> Stop(string serviceName, CancellationToken cancellationToken)
        {
            return await Stop(serviceName, _defaultWaitTime, cancellationToken);
        }

        /// <summary>
        /// Stops a Service. If it fails to stop, it will attempt to force stop it
        /// </summary>
        /// <param name="serviceName">The service to stop</param>
        /// <param name="waitTime">The time it will wait for the service to get to state Stopped</param>        
        /// <returns>True if the service was stopped</returns>
        public static async Task<bool> Stop(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken)
        {
            await Task.Yield();

            Log("[{0}] Stopping service", serviceName);

            if (!ServiceExists(serviceName))
            {
                Log("[{0}] Service does not exist", serviceName);
                return true;
            }

            try
            {
                using var sc = new ServiceController(serviceName);

                // As with Start, a pending stop is accepted without waiting for it to finish.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                {
                    Log("[{0}] Service is already in state {1}", serviceName, sc.Status);
                    return true;
                }

                sc.Stop();

                if (WaitForStatus(sc, ServiceControllerStatus.Stopped, waitTime, cancellationToken))
                {
                    Log("[{0}] Service is stopped", serviceName);
                    return true;
                }

                var servicePtr = sc.ServiceHandle.DangerousGetHandle();
                // Recovery is set to None first so the service control manager does not relaunch
                // the process that is about to be killed.
                WindowsServiceInterop.SetRecoveryAction(servicePtr, WindowsServiceInterop.RecoverAction.None, TimeSpan.Zero, TimeSpan.Zero);

                var serviceKilled = KillService(sc);
                // This pause is not tied to the token, so cancellation does not shorten it; it
                // gives the killed process time to exit before recovery is turned back on.
                await Task.Delay(TimeSpan.FromSeconds(10));

                // Restores recovery as a restart after one minute, with the failure count reset
                // after one day; this runs even when the kill failed.
                WindowsServiceInterop.SetRecoveryAction(servicePtr, WindowsServiceInterop.RecoverAction.Restart, TimeSpan.FromMinutes(1), TimeSpan.FromDays(1));
                
                if (serviceKilled)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Native error 5 is access denied; in that case the inner Win32 message is added
                // to the log line.
                if (ex.InnerException is System.ComponentModel.Win32Exception w32Ex && w32Ex.NativeErrorCode == 5)
                {
                    Log("[{0}] Failed to stop service with exception: {1} - {2}", serviceName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    Log("[{0}] Failed to stop service with exception: {1}", serviceName, ex.Message);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Refreshes first because the service may have stopped during the wait. Otherwise it looks
        /// up the service's process id through the WMI Win32_Service class and kills that process
        /// along with its child processes, returning false if any step throws.
        /// </summary>
        private static bool KillService(ServiceController sc)
        {
            sc.Refresh();

            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            Log("[{0}] Force stop service (KILL)", sc.ServiceName);

            try
            {
                using var serviceObj = new ManagementObject("Win32_Service.Name='" + sc.ServiceName + "'");
                serviceObj.Get();
                var serviceProcessId = Convert.ToInt32(serviceObj["ProcessId"]);
                using var process = System.Diagnostics.Process.GetProcessById(serviceProcessId);
                process.Kill(true);
                Log("[{0}] Force stopped service with process Id {1}", sc.ServiceName, serviceProcessId);
                return true;
            }
            catch (Exception ex)
            {
                Log("[{0}] Failed to force stop service with exception {1}", sc.ServiceName, ex.Message);
            }

            return false;


        }

        /// <summary>
        /// Returns true once the service reaches the status, and false on timeout or cancellation.
        /// Waiting in 500 ms slices lets the loop notice the token between slices; with the
        /// 60-second default that is up to about 120 slices.
        /// </summary>
        private static bool WaitForStatus(ServiceController sc,ServiceControllerStatus status, TimeSpan timeout, CancellationToken cancellationToken)
        {
            sc.Refresh();
            if (sc.Status == status)
            {
                return true;
            }

            Log("[{0}] Wait for status {1}", sc.ServiceName, status);

            // break the wait into intervals so that we can timeout and/or check if the
            // token was cancelled.
            var interval = TimeSpan.FromMilliseconds(500);
            using var timeoutSource = new CancellationTokenSource(timeout);
            using var linked        = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

            while (!linked.IsCancellationRequested)
            {
                try
                {
                    sc.WaitForStatus(status, interval);
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // A slice that ends without the status only means keep waiting; the loop
                    // condition decides when to give up.
                    continue;
                }
                catch (Exception ex)
                {
                    Log("[{0}] ServiceController WaitForStatus Exception: {1}", sc.ServiceName, ex.Message);
                    // Other errors reach the catch in Start or Stop, which logs them and returns
                    // false.
                    throw;
                }
                return true;
            }

            if (timeoutSource.IsCancellationRequested)
            {
                // Refreshing makes the log show the state at the moment the wait gave up.
                sc.Refresh();
                Log("[{0}] Timeout waiting for service to get state {1}. Current Status: {2}", sc.ServiceName, status, sc.Status);   
                return false;
            }
            
            // cancelled - don't throw, just return
            return false;
        }

        private static bool ServiceExists(string ServiceName)
        {
            // Matches ServiceName rather than the display name with a case-sensitive ordinal
            // comparison, and enumerates all services on each call.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName));
        }

        private static void Log(string format, params object[] arg)
        {
            if (!LogToConsole)
            {
                return;
            }

            // A null argument array prints the format as it is, so braces in it are not parsed as
            // placeholders.
            if (arg == null)
            {
                Console.WriteLine(format);
                return;
            }
            Console.WriteLine(format, arg);
        }
    }
}
