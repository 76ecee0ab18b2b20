/*
 * Wraps an event object of any type for the audit buffer, exposing it as object content plus its
 * runtime type rather than T.
 */
namespace IxdeTec.Ship.API.Services.AuditEvent.Types;

public class AuditEvent<T> : IAuditEvent
{
    private readonly T _auditEvent;
    
    public AuditEvent(T auditEvent)
    {
        if (auditEvent == null)
            throw new ArgumentNullException(nameof(auditEvent));
        
        _auditEvent = auditEvent;
    }
    
    public Type EventType => _auditEvent.GetType();

    public object Content => _auditEvent;
}
