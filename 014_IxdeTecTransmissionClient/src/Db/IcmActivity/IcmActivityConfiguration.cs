/*
 * Maps activity log records to the IcmActivity table keyed by Id, requiring time, type, both flags
 * and message, and adds an index on Type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace IxdeTec.Transmission.Client.Db.IcmActivity;

public class IcmActivityConfiguration : IEntityTypeConfiguration<IcmActivityRecord>
{
    public void Configure(EntityTypeBuilder<IcmActivityRecord> builder)
    {
        builder.ToTable("IcmActivity");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Time).IsRequired();
        builder.Property(x => x.Type).IsRequired();
        builder.Property(x => x.Basic).IsRequired();
        builder.Property(x => x.IsProblem).IsRequired();
        builder.Property(x => x.Message).IsRequired();
        // The index serves lookups by type, such as the store's query for the newest MailSent or
        // MailReceived record.
        builder.HasIndex(x => x.Type);
    }
}
