/*
 * Chooses which mail table a connection's mails are read from.
 */
namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public enum MailDirection
{
    Inbound,
    Outbound
}
