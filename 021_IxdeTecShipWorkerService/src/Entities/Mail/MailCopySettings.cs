/*
 * Per-recipient mail copy settings: the required members must appear in every object initializer,
 * and only RecipientId and Email can change after creation.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public record MailCopySettings
{
	public long RecipientId { get; set; }

	public required string Email { get; set; }

  	public bool Enabled { get; init; }

	/// <summary>
	/// Not required, so it is null unless set.
	/// </summary>
	public string SubjectPrefix { get; init; }

	public required bool Pop3Enabled { get; init; }

	public required bool ImapEnabled { get; init; }

	public required bool SmtpRelayEnabled { get; init; }

	public required bool UsePublicImap { get; init; }

	public required bool IgnorePublicImap { get; init; }

	public required bool IsShipUser { get; init; }
}
