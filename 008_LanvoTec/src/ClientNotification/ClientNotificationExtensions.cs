/*
 * Registers the client notification feature: it binds ClientNotificationOptions through the
 * caller's delegate and adds NotificationListener as a hosted service, so the listener starts with
 * the host.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.ClientNotification
{
    public static class ClientNotificationExtensions
    {
        public static IServiceCollection AddClientNotification(this IServiceCollection services,
            Action<ClientNotificationOptions> action)
        {
            // A null delegate is rejected before anything is added to the collection.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            services.AddOptions();
            services.AddOptions<ClientNotificationOptions>();
            services.Configure<ClientNotificationOptions>(action);
            services.AddHostedService<NotificationListener>();

            return services;
        }
    }
}
