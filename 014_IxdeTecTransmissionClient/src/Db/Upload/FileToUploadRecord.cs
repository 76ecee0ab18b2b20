/*
 * Local tracking entity for a pending upload. It has two factories, one for mail and one for
 * replication data, and each builds a record in NotStarted state with a fresh UploadId and its
 * file type.
 */
using Client.Common.Async;
using Client.Common.EntityFramework;
using Client.Common.EntityFramework.Entities;
using IxdeTec.Client.LiveConnection;

namespace IxdeTec.Transmission.Client.Db.Upload
{
    // Entity in local sqlite3 to track files to upload
    public class FileToUploadRecord : BaseAuditableEntity
    {
        public long? ShipApiFileId { get; set; }
        public string AbsolutePath { get; set; }
        public Guid UploadId { get; set; }
        public UploadStatus UploadStatus { get; set; }
        public FileType FileType { get; set; }
        
        /// <summary>
        /// A mail record gets a random Id and carries the ship API file id from the mail.
        /// </summary>
        public static FileToUploadRecord NewRecordFrom(AvailableMailToUpload availableMail)
        {
            return new FileToUploadRecord
            {
                Id = Guid.NewGuid(),
                ShipApiFileId = availableMail.FileId,
                AbsolutePath = availableMail.AbsolutePath,
                UploadId = Guid.NewGuid(),
                UploadStatus = UploadStatus.NotStarted,
                FileType = FileType.Mail
            };
        }

        /// <summary>
        /// The Id is parsed from the file name without its extension, so that name must be a GUID
        /// or Guid.Parse throws a FormatException. ShipApiFileId stays null. Building a record
        /// again from the same file gives the same Id, so an upsert by Id updates the existing row
        /// instead of adding a new one.
        /// </summary>
        public static FileToUploadRecord NewRecordFrom(AvailableReplicationDataToUpload availableReplicationData)
        {
            return new FileToUploadRecord
            {
                Id = Guid.Parse(availableReplicationData.FileNameWithoutExt),
                AbsolutePath = availableReplicationData.AbsolutePath,
                UploadId = Guid.NewGuid(),
                UploadStatus = UploadStatus.NotStarted,
                FileType = FileType.ReplicationData
            };
        }
    }
}
