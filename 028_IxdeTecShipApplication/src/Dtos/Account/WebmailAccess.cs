/*
 * Holds a webmail access flag and an optional exception text, which may be null.
 */
namespace IxdeTec.Ship.Application.Dtos.Account;

public record WebmailAccess
{
    public bool Access { get; set; }
    public string? Exception { get; set; }
}
