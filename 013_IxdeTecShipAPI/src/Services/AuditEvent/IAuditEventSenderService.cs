namespace IxdeTec.Ship.API.Services.AuditEvent
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends an audit event to the recipient set in configuration; T must be a reference type.
    /// </summary>
    public interface IAuditEventSenderService
    {
        /// <summary>
        /// Sends the audit event to the recipient service specified in the configuration
        /// </summary>
        /// <param name="auditEvent">The IAuditEvent</param>
        Task SendAuditEvent<T>(T auditEvent, CancellationToken cancellationToken = default) where T : class;
    }
}
