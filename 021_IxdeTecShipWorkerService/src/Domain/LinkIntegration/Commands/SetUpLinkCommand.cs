/*
 * Request that yields a nullable Guid when the link setup is handled.
 */
using IxdeTec.Ship.Common.Mediation;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;

public record SetUpLinkCommand() : IRequest<Guid?>;
