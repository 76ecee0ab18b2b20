/*
 * Maps download records to the FileToDownload table keyed by Id, requiring the storage id and both
 * audit timestamps, while Type and RecipientIds are mapped without any explicit requiredness, so
 * EF's conventions for their C# types apply.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace IxdeTec.Transmission.Client.Db.Download;

public class FileToDownloadRecordConfiguration : IEntityTypeConfiguration<FileToDownloadRecord>
{
    public void Configure(EntityTypeBuilder<FileToDownloadRecord> builder)
    {
        builder.ToTable("FileToDownload");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.FileStorageId).IsRequired();
        builder.Property(x => x.Type);    
        builder.Property(x => x.RecipientIds);
        builder.Property(x => x.CreatedAt).IsRequired();
        builder.Property(x => x.LastUpdatedAt).IsRequired();
    }
}
