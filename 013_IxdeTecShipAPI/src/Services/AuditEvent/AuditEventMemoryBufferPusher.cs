/*
 * Implements audit event sending by wrapping each event and adding it to the shared in-memory
 * buffer. The returned task is already complete, so callers never wait on any delivery.
 */
using IxdeTec.Ship.API.Services;
using IxdeTec.Ship.API.Services.AuditEvent;
using IxdeTec.Ship.API.Services.AuditEvent.Types;

namespace IxdeTec.Ship.API.Services.AuditEvent;
public class AuditEventMemoryBufferPusher : IAuditEventSenderService
{
    private AuditEventMemoryBuffer _auditEventMemoryBuffer;
        
    public AuditEventMemoryBufferPusher(AuditEventMemoryBuffer memoryBuffer)
    {
        _auditEventMemoryBuffer = memoryBuffer;
    }
    
    public Task SendAuditEvent<T>(T auditEvent, CancellationToken cancellationToken = default) where T : class
    {
        if (auditEvent == null)
            throw new ArgumentNullException(nameof(auditEvent));

        _auditEventMemoryBuffer.Add(new AuditEvent<T>(auditEvent));

        return Task.CompletedTask;
    }
}
