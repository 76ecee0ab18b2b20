namespace IxdeTec.Ship.API.Hubs
{
    /// <summary>
    /// Notification groups that clients can subscribe to. Used by the NotificationHub and NotificationService for targeted messaging.
    /// </summary>
    public enum NotificationGroup
    {
        /// <summary>
        /// SignalR targets a connection group identified by the value of the X-NC-Failover header received when connecting.
        /// The value is the name of the other NC instance designated as failover responder for this instance.
        /// Example: An SC running NC_A adds NC_B to the X-NC-Failover header, and any messages intended for NC_A is received by the hub as NC_B and thereafter sent to the designated connection group.
        /// </summary>
        NcFailover,
    }
}
