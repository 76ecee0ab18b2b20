/*
 * Result of an IMAP operation, with an id, a success flag and an optional reason.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapResponseDto
{
    public long Id { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
