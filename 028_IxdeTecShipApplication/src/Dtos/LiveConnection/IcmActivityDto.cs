/*
 * Immutable records describing an activity snapshot: a summary of waiting, sent and received
 * state, plus a list of events, each of which can carry its own mail details.
 */
namespace IxdeTec.Ship.Application.Dtos.LiveConnection;

public record IcmActivityDto(bool HasMore, IcmActivitySummaryDto Summary,
    IReadOnlyList<IcmActivityEventDto> Events, bool Partial = false);

public record IcmActivitySummaryDto(int WaitingToBeSent, DateTime? OldestWaitingSince,
    DateTime? LastSentAt, DateTime? LastReceivedAt, bool Online);

/// <summary>
/// Mails is optional and defaults to null, so callers can build an event without listing any mails.
/// </summary>
public record IcmActivityEventDto(long Id, DateTime Time, string Type, string Category,
    string? Message, string? Detail, bool IsProblem, string? User,
    IReadOnlyList<IcmActivityMailDto>? Mails = null);

public record IcmActivityMailDto(long Id, string? Subject, string? From, string? To, long SizeBytes);
