/*
 * Declares a MediatR request answered with restore progress and an error.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class GetImapRestoreState : IRequest<(long progress , ErrorResult error)>;
