/*
 * Exception for expected domain failures; HttpGlobalExceptionFilter turns exactly this type into a
 * 400 reply carrying its message.
 */
using System;

namespace LanvoTec.Client.API.Infrastructure.Exceptions;

public class ClientDomainException : Exception
{
    public ClientDomainException()
    { }

    public ClientDomainException(string message)
        : base(message)
    { }

    public ClientDomainException(string message, Exception innerException)
        : base(message, innerException)
    { }
}
