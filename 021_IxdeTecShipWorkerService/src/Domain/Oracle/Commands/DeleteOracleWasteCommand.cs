/*
 * Carries no data; a MediatR request whose handler answers with a bool.
 */
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Oracle.Commands;

public record DeleteOracleWasteCommand : IRequest<bool>;
