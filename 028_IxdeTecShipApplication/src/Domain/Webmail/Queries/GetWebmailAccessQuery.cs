/*
 * Declares a MediatR request that carries one user and is answered with an ErrorResult by its
 * handler.
 */
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Mail;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public class GetWebmailAccessQuery : IRequest<ErrorResult>
{
    public UserDto User { get; set; }
}
