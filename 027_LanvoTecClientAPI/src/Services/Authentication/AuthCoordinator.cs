using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LanvoTec.Client.API.Services.Authentication
{
    /// <summary>
    /// Shared state that serialises sign-in and holds the deactivation pause.
    /// </summary>
    public class AuthCoordinator
    {

        private readonly IConfiguration _configuration;

        private TaskCompletionSource<bool> _waitForAuthComplete;
        
        /// <summary>
        /// Starts at construction time, so the agent is not in backoff until SetBackoff runs.
        /// </summary>
        private DateTime _inactiveBackoffTime = DateTime.UtcNow;
        
        private TimeSpan _inactiveWaitTimespan;

        public AuthCoordinator(IConfiguration configuration)
        {
            _configuration = configuration;
            _waitForAuthComplete = new TaskCompletionSource<bool>();
            // Begins completed so the first StartAuth call proceeds at once instead of waiting.
            _waitForAuthComplete.TrySetResult(true);
            // Config value in hours, default 12, clamped to 1 through 8766 so a zero or negative
            // value cannot disable the pause.
            var  hours=  Math.Clamp(_configuration.GetValue("ClientDeactivatedBackoffHours", 12), 1, 8766);
            _inactiveWaitTimespan = new TimeSpan(hours, 0, 0);
        }


        private static object _lock = new();

        // Creates auth task or gets existing
        public Task StartAuth()
        {
            lock(_lock)
            {
                // The first caller after a completed round installs a new pending source and
                // proceeds; later callers wait until SetAuthComplete and then ask for a turn
                // again, so each caller completes only the round it started.
                if (_waitForAuthComplete.Task.IsCompleted)
                {
                    _waitForAuthComplete = new TaskCompletionSource<bool>();
                    return Task.CompletedTask;
                }
                else
                {
                    return _waitForAuthComplete.Task.ContinueWith(_ => StartAuth()).Unwrap();
                }
            }
        }

        public void SetAuthComplete()
        {
            _waitForAuthComplete.TrySetResult(true);
        }

        public bool IsInBackoff()
        {
            return _inactiveBackoffTime > DateTime.UtcNow;
        }

        public void SetBackoff()
        {
            // Pause runs from now for the configured span, e.g. 12 hours from the moment the
            // inactive reply arrives.
            _inactiveBackoffTime = DateTime.UtcNow + _inactiveWaitTimespan;
        }
    }
}
