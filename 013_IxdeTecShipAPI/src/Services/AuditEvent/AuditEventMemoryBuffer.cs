/*
 * Holds audit events in a thread-safe first-in, first-out queue. Add rejects null, and TryGet
 * returns false once the queue is empty.
 */
using System.Collections.Concurrent;

namespace IxdeTec.Ship.API.Services.AuditEvent;

public class AuditEventMemoryBuffer
{
    private readonly ConcurrentQueue<IAuditEvent> _memoryBuffer = new();

    public void Add(IAuditEvent auditEvent)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        _memoryBuffer.Enqueue(auditEvent);
    }
    
    public bool TryGet(out IAuditEvent auditEvent)
    {
        return _memoryBuffer.TryDequeue(out auditEvent);
    }
}
