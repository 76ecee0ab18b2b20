/*
 * Declares SortMailCommand, a MediatR request that carries no data and returns nothing.
 */
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record SortMailCommand : IRequest;
