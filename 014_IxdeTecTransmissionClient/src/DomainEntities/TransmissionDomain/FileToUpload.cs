/*
 * Builds upload entries that pair a stored upload record with the mail's metadata as a MailFile.
 * The two-argument factory copies fields from an AvailableMailToUpload, while the one-argument
 * factory leaves MailFile null, so consumers must check it before reading.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db.Upload;
using System.Linq;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public class FileToUpload
{
    public FileToUploadRecord FileToUploadRecord { get; set; }
    public MailFile MailFile { get; set; }

    /// <summary>
    /// SendStatus is fixed to Sent, and FileStorageId and FileDestiny keep their defaults. Each
    /// recipient list goes through LINQ Select, so a null list throws at once, and the mapping runs
    /// lazily on every enumeration.
    /// </summary>
    public static FileToUpload NewFileToUpload(
        FileToUploadRecord fileToUploadRecord,
        AvailableMailToUpload availableMail
    )
    {
        return new FileToUpload
        {
            FileToUploadRecord = fileToUploadRecord,
            MailFile = new MailFile
            {
                SendStatus = global::Transmission.Shared.Enums.Mail.MailSendStatus.Sent,
                Recipients = availableMail.Recipients.Select(x => new Recipient { Address = x.Address }),
                CcRecipients = availableMail.CcRecipients.Select(x => new Recipient { Address = x.Address }),
                BccRecipients = availableMail.BccRecipients.Select(x => new Recipient { Address = x.Address }),
                Priority = availableMail.Priority,
                Subject = availableMail.Subject ?? string.Empty,
                Sender = availableMail.Sender,
                SenderAccountId = availableMail.SenderAccountId,
                AttachmentsCount = availableMail.AttachmentsCount,
                Time = availableMail.Time.ToDateTime(),
                CompSize = availableMail.CompSize,
                FileSize = availableMail.FileSize
            }
        };
    }

    public static FileToUpload NewFileToUpload(
        FileToUploadRecord fileToUploadRecord
    )
    {
        return new FileToUpload
        {
            FileToUploadRecord = fileToUploadRecord,
        };
    }
}
