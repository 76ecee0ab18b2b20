/*
 * Immutable record pairing a message ID with a distinct-message count and a total file size.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public record DuplicateMailDomain
{
	public string MessageId { get; init; }

	public int DistinctMessage { get; init; }

	public long TotalFileSize { get; init; }
}
