/*
 * Keeps the latest notification for each topic and gives it to each calling source file at most
 * once per Notify. A map keyed by caller file path and topic records who has already fetched.
 * Notify clears those flags for its topic, and a fetch removes the stored notification once no
 * flag in the map is false.
 */
namespace LanvoTec.Client.API.Services;

using Base;
using CSharpFunctionalExtensions;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

public class LiveLinkNotificationService : ILiveLinkNotificationService
{
    private readonly ConcurrentDictionary<string, LiveLinkNotification> _notifications = new ConcurrentDictionary<string, LiveLinkNotification>();
    private readonly ConcurrentDictionary<(string callerFilePath, string topic), bool> _servicesFetchedConfig = new ConcurrentDictionary<(string callerFilePath, string topic), bool>();

    public void Notify(string topic, string message)
    {
        var notification = LiveLinkNotification.Create(topic, message);
        foreach (var key in _servicesFetchedConfig.Keys)
        {
            if (key.topic == topic)
            {
                // Only callers that fetched this topic before have an entry to reset. A caller
                // with no entry reads as not fetched, so its first call gets the current
                // notification.
                _servicesFetchedConfig.AddOrUpdate((key.callerFilePath, topic), false, (s, b) => false);
            }
        }
        _notifications.AddOrUpdate(topic, notification, (t, n) => notification);
    }

    public Maybe<LiveLinkNotification> GetLiveLinkNotification(string topic, [CallerFilePath] string callerFilePath = "")
    {
        _servicesFetchedConfig.TryGetValue((callerFilePath, topic), out var alreadyFetched);
        if (alreadyFetched)
        {
            return Maybe<LiveLinkNotification>.None;
        }

        _servicesFetchedConfig.AddOrUpdate((callerFilePath, topic), true, (s, b) => true);

        LiveLinkNotification notification;
        // ugly, but _notifications never gets removed outside this:
        if (!_servicesFetchedConfig.Values.Any(x => x == false))
        {
            // Example: callers A and B fetched topic x, then Notify(x) set both flags to false.
            // A's fetch leaves B false, so x is kept. B's fetch makes every flag true, so x is
            // removed.
            _notifications.TryRemove(topic, out notification);
        }
        else
        {
            _notifications.TryGetValue(topic, out notification);
        }

        return notification ?? Maybe<LiveLinkNotification>.None;
    }
}
