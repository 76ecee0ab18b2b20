/*
 * Maps ship info records to the ShipInfo table keyed by Id, requiring both audit timestamps and
 * the DataDir path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace IxdeTec.Transmission.Client.Db.ShipInfo
{
    public class ShipInfoConfiguration : IEntityTypeConfiguration<ShipInfoRecord>
    {
        public void Configure(EntityTypeBuilder<ShipInfoRecord> builder)
        {
            builder.ToTable("ShipInfo");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.CreatedAt).IsRequired();
            builder.Property(x => x.LastUpdatedAt).IsRequired();

            builder.Property(x => x.DataDir).IsRequired();
        }
    }
}
