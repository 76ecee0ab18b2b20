using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using static global::System.ServiceProcess.ServiceBase;

namespace LanvoTec.RunAsService
{
    // 在这个类中做一些改动，让它可以既用于 Console 情形，也可以用于 Service 情形
    // 源自 https://github.com/dotnet/aspnetcore/issues/32869
    public class ServiceBaseLifetime : System.ServiceProcess.ServiceBase, IHostLifetime, IServiceLifetime
    {
        public ServiceInfo? Info { get; }

        /// <summary>
        /// Completes when the service starts, fails if the dispatcher ends first, and is cancelled
        /// by the host's token.
        /// </summary>
        private TaskCompletionSource<object> _delayStart = new TaskCompletionSource<object>();

        public ServiceBaseLifetime()
        {
        }

        public ServiceBaseLifetime(ServiceInfo? serviceInfo)
        {
            Info = serviceInfo;
        }

        public IHostApplicationLifetime ApplicationLifetime { get; set; }

        public bool ControlledHostStop { get; set; }

        public void ExitHost()
        {
            ControlledHostStop = true;
            // Flag set first so StopHost skips stopping the service and only this host ends.
            ApplicationLifetime.StopApplication();
        }

        // Called by hosting, part of implementing IHostLifetime
        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _delayStart.TrySetCanceled());
            // Any host shutdown also stops the service unless the stop came from ExitHost.
            ApplicationLifetime.ApplicationStopping.Register(() => StopHost());

            // These must be running on threads, otherwise Start would block the main thread.
            return _delayStart.Task;
        }

        // Called by service base, which is run in thread via ServiceRunner
        public void Run()
        {
            try
            {
                // This type ignores the service name, so there's no point validating it. This also means we don't need the thread
                // that ServiceRunner sets up.
                if (ServiceHandle.ToInt64() != 0L)
                    return;

                // This will block until the service is stopped.
                Run(this);
                // After a controlled stop the waiter is left as is; otherwise an unstarted host
                // would wait forever.
                if (ControlledHostStop == false)
                    _delayStart.TrySetException(new InvalidOperationException("Stopped without starting"));
            }
            catch (Exception e)
            {
                ReportError(e);
                _delayStart.TrySetException(e);
            }
        }

        // Called by hosting, part of implementing IHostLifetime
        public Task StopAsync(CancellationToken cancellationToken)
        {
            StopHost();
            return Task.CompletedTask;
        }

        private void StopHost()
        {
            // A controlled host stop keeps the Windows service running for the next host.
            if (ControlledHostStop == false)
                Stop();
        }

        // Called by base service, start is blocked until this returns
        protected override void OnStart(string[] args)
        {
            try
            {
                // Releases WaitForStartAsync so the host's RunAsync continues once the service
                // control manager starts the service.
                _delayStart.TrySetResult(null);

                base.OnStart(args);
            }
            catch (Exception ex)
            {
                ReportError(ex);

                throw;
            }
        }

        // Called by base service, stop is blocked until this returns
        protected override void OnStop()
        {
            StringBuilder message = new StringBuilder("Stopping ");
            if (!string.IsNullOrEmpty(Info?.ServiceName))
            {
                message.Append($"{Info.ServiceName} ");
            }
            message.Append("application");
            if (!string.IsNullOrEmpty(Info?.Version))
            {
                message.Append($", version {Info.Version}");
            }

            global::Serilog.Log.Logger.Information(message.ToString());
            // The null check covers a stop that arrives before any host has been built.
            ApplicationLifetime?.StopApplication();
            base.OnStop();
        }

        private void ReportError(Exception ex)
        {
            StringBuilder message = new StringBuilder("Error happened during ");
            if (!string.IsNullOrEmpty(Info?.ServiceName))
            {
                message.Append($"{Info.ServiceName} ");
            }
            message.Append("application");
            if (!string.IsNullOrEmpty(Info?.Version))
            {
                message.Append($", version {Info.Version}");
            }

            global::Serilog.Log.Logger.Error(ex, message.ToString());
        }
    }
}
