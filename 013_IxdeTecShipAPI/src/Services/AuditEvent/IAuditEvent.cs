namespace IxdeTec.Ship.API.Services.AuditEvent
{
    using System;

    /// <summary>
    /// EventType describes Content, so that senders can serialize or route the event by its type.
    /// </summary>
    public interface IAuditEvent
    {
        /// <summary>
        /// The type of the event.
        /// </summary>
        Type EventType { get; }

        /// <summary>
        /// The contents of the event itself.
        /// </summary>
        object Content { get; }

    }
}
