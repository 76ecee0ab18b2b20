/*
 * Console counterpart of the service lifetime, which records whether a host stop was requested
 * through ExitHost.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.RunAsService
{
    public class ConsoleLifetime : IServiceLifetime
    {
        private readonly IHostApplicationLifetime _applicationLifetime;

        public ConsoleLifetime(IHostApplicationLifetime applicationLifetime)
        {
            _applicationLifetime = applicationLifetime;
        }

        public bool ControlledHostStop { get; set; }

        public void ExitHost()
        {
            // The flag is set before StopApplication, so it is already true when the awaiting
            // RunAsync returns and the host loop reads it.
            ControlledHostStop = true;
            _applicationLifetime.StopApplication();
        }
    }
}
