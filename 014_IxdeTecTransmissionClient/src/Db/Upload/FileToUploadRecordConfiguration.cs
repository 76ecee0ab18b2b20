/*
 * Maps upload records to the FileToUpload table keyed by Id, requiring path, upload id, status,
 * file type and both audit timestamps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace IxdeTec.Transmission.Client.Db.Upload;

public class FileToUploadRecordConfiguration : IEntityTypeConfiguration<FileToUploadRecord>
{
    public void Configure(EntityTypeBuilder<FileToUploadRecord> builder)
    {
        builder.ToTable("FileToUpload");
        builder.HasKey(x => x.Id);
        
        // This column is optional because replication-data records built by their factory leave it
        // null.
        builder.Property(x => x.ShipApiFileId).IsRequired(false);
        builder.Property(x => x.AbsolutePath).IsRequired();
        builder.Property(x => x.UploadId).IsRequired();
        builder.Property(x => x.UploadStatus).IsRequired();
        builder.Property(x => x.FileType).IsRequired();
        builder.Property(x => x.CreatedAt).IsRequired();
        builder.Property(x => x.LastUpdatedAt).IsRequired();
    }
}
