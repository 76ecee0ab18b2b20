/*
 * Tracks which notification groups each SignalR connection has joined, so that they can be left
 * when it disconnects. A connection gets an empty set on connect. JoinGroup and LeaveGroup change
 * the SignalR group and the set together, and disconnect removes the set and leaves every group in
 * it. The dictionary is static because hub instances do not persist between calls.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.Application.Dtos.Account;

namespace IxdeTec.Ship.API.Hubs;

[Authorize]
public class NotificationHub : Hub
{
    /// <summary>
    /// Keyed by connection id. A connection with no entry can still join SignalR groups, but those
    /// groups are not recorded for cleanup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<NotificationGroup>> _connectionGroups = new();

    public override async Task OnConnectedAsync()
    {
        _connectionGroups.TryAdd(Context.ConnectionId, []);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (_connectionGroups.TryRemove(Context.ConnectionId, out HashSet<NotificationGroup>? groups))
        {
            // Leave all server-side groups this connection joined, so groups don't accumulate over process lifetime.
            foreach (var group in groups)
            {
                // Removing from SignalR group as well
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, group.ToString());
            }
        }

        await base.OnDisconnectedAsync(exception);
    }

    public enum NotificationGroup
    {
        NcFailover
    }

    // CanRead - because this is only for reading notifications
    [CanRead(Permission.UseHub)]
    public async Task JoinNcFailoverGroup()
    {
        await JoinGroup(NotificationGroup.NcFailover);
    }

    [CanRead(Permission.UseHub)]
    public async Task LeaveNcFailoverGroup()
    {
        await LeaveGroup(NotificationGroup.NcFailover);
    }

    private async Task JoinGroup(NotificationGroup group)
    {
        // Group names come from the enum name, so NcFailover joins the group "NcFailover".
        await Groups.AddToGroupAsync(Context.ConnectionId, group.ToString());

        if (_connectionGroups.TryGetValue(Context.ConnectionId, out var groups))
        {
            groups.Add(group);
        }
    }
    private async Task LeaveGroup(NotificationGroup group)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, group.ToString());

        if (_connectionGroups.TryGetValue(Context.ConnectionId, out var groups))
        {
            groups.Remove(group);
        }
    }
}
