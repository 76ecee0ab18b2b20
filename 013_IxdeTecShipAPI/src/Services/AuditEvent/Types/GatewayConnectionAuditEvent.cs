/*
 * Audit record of a carrier vessel's online state at a UTC time.
 */
namespace IxdeTec.Ship.API.Services.AuditEvent.Types;

public record GatewayConnectionAuditEvent(DateTime TimeUtc, long CarrierVesselId, bool IsOnline);
