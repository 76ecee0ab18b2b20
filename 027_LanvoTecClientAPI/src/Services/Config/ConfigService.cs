/*
 * Serves a service's configuration text, preferring the copy stored in the database and falling
 * back to the cloud config endpoint. GetConfigAsync reuses the stored row only when the supervisor
 * reports a fetch within the last 60 minutes and no ConfigChanged live-link notification is
 * pending; otherwise GetNewConfigAsync downloads the config and marks the fetch in the shared
 * supervisor, and the stored row is replaced. Because supervisor entries start unmarked, the first
 * request for a service in a supervisor instance downloads even when a row already exists.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Services.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using CSharpFunctionalExtensions;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API.Services.Config
{
    public class ConfigService : IConfigService
    {
        private ConfigContext _context;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly IAuthService _authService;
        private readonly ILiveLinkNotificationService _liveLinkNotificationService;
        private readonly ConfigFetchedSupervisor _configFetchSuperVisor;


        public ConfigService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService,
            IAuthService authService, ILiveLinkNotificationService liveLinkNotificationService,
            ConfigFetchedSupervisor configFetchSuperVisor, ConfigContext ctx)
        {
            _context = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _httpClientFactory = httpClientFactory;
            _garratoCloudService = garratoCloudService;
            _authService = authService;
            _liveLinkNotificationService = liveLinkNotificationService;
            _configFetchSuperVisor = configFetchSuperVisor;
        }

        public async Task<string> GetNewConfigAsync(string serviceName)
        {
            var httpClient = await ConfigureHttpClient.CreateClientPublicHttpClient<IConfigService>(_httpClientFactory,
                _garratoCloudService, _authService);

            var response =
                await httpClient.GetAsync("v1/Config/" + serviceName);

            // Throws on a non-success status, so a failed download neither marks the service as
            // fetched nor changes the stored row.
            response.EnsureSuccessStatusCode();

            _configFetchSuperVisor.MarkConfigFetched(serviceName);
            var content = await response.Content.ReadAsStringAsync();

            return content;
        }

        public async Task<string> GetConfigAsync(string serviceName)
        {
            var oldConfig = _context.Configs.Where(x => x.ServiceName == serviceName).FirstOrDefault();

            var notification = _liveLinkNotificationService.GetLiveLinkNotification(serviceName + ".ConfigChanged");
            // All three conditions must hold to skip the network; a missing row, a stale or
            // never-marked entry, or a pending notification each forces a download.
            if (oldConfig != null && _configFetchSuperVisor.IsConfigFetchedWithinLastMinutes(60, serviceName) && !notification.HasValue)
            {
                return Encoding.UTF8.GetString(oldConfig.Data);
            }

            var newConfig = await GetNewConfigAsync(serviceName);

            // Removing the old row and adding the new one are saved together by the single
            // SaveChangesAsync below, so the new row replaces the old one in one save.
            if (oldConfig != null)
            {
                _context.Configs.Remove(oldConfig);
            }

            _context.Configs.Add(new Infrastructure.Entities.Config()
                { ServiceName = serviceName, Created = DateTime.UtcNow, Data = Encoding.UTF8.GetBytes(newConfig) });

            await _context.SaveChangesAsync();

            return newConfig;
        }
    }
}
