/*
 * Carries the new endpoint of one connection method, chosen by MethodId. The reply is an
 * ErrorResult rather than data.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>Changes a connection method's host, port and TLS.</summary>
public class EditConfigQuery : IRequest<ErrorResult>
{
    public long MethodId { get; set; }
    public bool TlsEnabled { get; set; }
    public string Hostname { get; set; }
    public int Port { get; set; }
}
