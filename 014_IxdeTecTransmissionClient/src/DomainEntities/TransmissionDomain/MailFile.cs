/*
 * Carries a mail's metadata and recipient lists on top of the storage id and destiny from
 * TransmissionFile; as a record, its equality compares the recipient sequences by reference, not
 * by content.
 */
using System;
using System.Collections.Generic;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public record MailFile : TransmissionFile
{
    public uint Priority { get; init; }
    public string Subject { get; init; }
    public string Sender { get; init; }
    /// <summary>
    /// Being required, every object initializer must set it or the code will not compile.
    /// </summary>
    public required global::Transmission.Shared.Enums.Mail.MailSendStatus SendStatus { get; init; }
    public ulong SenderAccountId { get; init; }
    public bool IgnoreUsgLimit { get; init; }
    public uint AttachmentsCount { get; init; }
    public DateTime Time { get; init; }
    public ulong CompSize { get; init; }
    public ulong FileSize { get; init; }
    public IEnumerable<Recipient> Recipients { get; init; }
    public IEnumerable<Recipient> CcRecipients { get; init; }
    public IEnumerable<Recipient> BccRecipients { get; init; }
}
