/*
 * Tracks, per service name, whether and when configuration was last fetched, so callers can decide
 * if a stored copy is still fresh. Entries are created lazily by either method and then updated in
 * place; a service counts as fresh only after MarkConfigFetched has run for it.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace LanvoTec.Client.API.Services.Config
{
    public class ConfigFetchedSupervisor
    {
        public ConcurrentDictionary<string, ConfigLastFetched> ConfigLastFetched { get; private set; }

        public ConfigFetchedSupervisor()
        {
            ConfigLastFetched = new ConcurrentDictionary<string, ConfigLastFetched>();
        }

        /// <summary>
        /// Example with minutes = 60: marked at 10:00 UTC, a check at 10:45 returns true and one at
        /// 11:01 returns false; a name never marked returns false because its placeholder entry has
        /// FetchedOnce false.
        /// </summary>
        public bool IsConfigFetchedWithinLastMinutes(int minutes, string serviceName)
        {
            if (!ConfigLastFetched.ContainsKey(serviceName))
            {
                var cService = new ConfigLastFetched()
                {
                    FetchedOnce = false,
                    ServiceName = serviceName, 
                    UtcTime = DateTime.Now
                };
                // TryAdd leaves an entry added concurrently by another caller in place rather than
                // overwriting it.
                ConfigLastFetched.TryAdd(serviceName, cService);
            }

            if (ConfigLastFetched[serviceName].FetchedOnce && ConfigLastFetched[serviceName].UtcTime >= DateTime.UtcNow.AddMinutes((minutes * -1)))
            {
                return true;
            }

            return false;
        }

        public void MarkConfigFetched(string serviceName)
        {
            if (!ConfigLastFetched.ContainsKey(serviceName))
            {
                var cService = new ConfigLastFetched()
                {
                    FetchedOnce = false,
                    ServiceName = serviceName,
                    UtcTime = DateTime.Now
                };
                ConfigLastFetched.TryAdd(serviceName, cService);
            }

            ConfigLastFetched[serviceName].FetchedOnce = true;
            ConfigLastFetched[serviceName].UtcTime = DateTime.UtcNow;
        }
    }

    public class ConfigLastFetched
    {
        public bool FetchedOnce { get; set; }
        public DateTime UtcTime { get; set; }
        public string ServiceName { get; set; }
    }
}
