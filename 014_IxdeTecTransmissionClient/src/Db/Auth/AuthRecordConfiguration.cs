/*
 * Maps AuthRecord to the AuthenticationData table in EF Core, keyed by Id. Token, CreatedAt and
 * LastUpdatedAt are marked required, so they map to non-nullable columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace IxdeTec.Transmission.Client.Db.Auth;

public class AuthRecordConfiguration : IEntityTypeConfiguration<AuthRecord>
{
    public void Configure(EntityTypeBuilder<AuthRecord> builder)
    {
        builder.ToTable("AuthenticationData");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Token)
            .IsRequired();

        builder.Property(x => x.CreatedAt)
            .IsRequired();

        builder.Property(x => x.LastUpdatedAt)
            .IsRequired();
    }
}
