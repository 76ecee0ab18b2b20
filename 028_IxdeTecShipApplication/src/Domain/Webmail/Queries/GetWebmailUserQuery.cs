/*
 * Request carrying the login name used to look up a webmail user.
 */
namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public record GetWebmailUserQuery
{
    public string Username { get; init; }
}
