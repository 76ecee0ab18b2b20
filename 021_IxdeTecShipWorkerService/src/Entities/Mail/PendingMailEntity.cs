/*
 * Immutable record for a mail awaiting handling. The compiler requires ship, user, sender,
 * recipient, file name and GarratoMailId in every initializer, while the other header fields stay
 * optional and nullable.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public record PendingMailEntity
{
  /// <summary>
  /// Not required, so it is 0 when the initializer leaves it out.
  /// </summary>
  public long PendingMailId { get; init; }

  public required long ShipId { get; init; }

  public required long UserId { get; init; }

  public required string From { get; init; }

  public required string To { get; init; }

  public string? CC { get; init; }

  public string? Bcc { get; init; }

  public string? Subject { get; init; }

  public DateTime? Time { get; init; }

  public long Size { get; init; }

  /// <summary>
  /// Takes the enum's zero value when not set.
  /// </summary>
  public PendingMailStatus Status { get; init; }

  /// <summary>
  /// Filename and GarratoMailId must be set when the record is created.
  /// </summary>
  public required string Filename { get; init; }

  public required string GarratoMailId { get; init; }

  public string? MimeMessageId { get; init; }
}
