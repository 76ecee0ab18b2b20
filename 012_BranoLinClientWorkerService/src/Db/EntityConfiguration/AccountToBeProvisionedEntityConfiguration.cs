/*
 * Maps the account entity so that its array and dictionary properties are saved as JSON strings,
 * and its configuration link becomes null when the configuration is deleted. Each collection gets
 * both a converter and a comparer. The comparer lets EF Core notice changes made in place to the
 * contents.
 */
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Text.Json;

namespace BranoLin.Client.Worker.Service.Db.EntityConfiguration;

public partial class AccountToBeProvisionedEntityConfiguration : IEntityTypeConfiguration<AccountToBeProvisionedEntity>
{
    /// <summary>
    /// The converter and the comparer share these options, so storage and equality use the same
    /// serialized form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General);

    public void Configure(EntityTypeBuilder<AccountToBeProvisionedEntity> builder)
    {
        builder.Property(p => p.GroupIds).HasConversion(ToJson<long[]>(), JsonComparer<long[]>());
        builder.Property(p => p.AssignedSecurityGroups).HasConversion(ToJson<string[]>(), JsonComparer<string[]>());
        builder.Property(p => p.UserFields).HasConversion(ToJson<Dictionary<string, string>>(), JsonComparer<Dictionary<string, string>>());

        // A removed configuration keeps its tracking rows, without a configuration.
        builder.HasOne(p => p.Configuration)
            .WithMany(c => c.Accounts)
            .HasForeignKey(p => p.ConfigurationId)
            .OnDelete(DeleteBehavior.SetNull);
    }

    private static ValueConverter<T, string> ToJson<T>() =>
        new(v => JsonSerializer.Serialize(v, JsonOptions), v => JsonSerializer.Deserialize<T>(v, JsonOptions)!);

    /// <summary>
    /// Equality and hash follow the serialized text, so order counts: [1,2] and [2,1] compare
    /// unequal. The snapshot is a copy made by serializing and then deserializing, so later edits
    /// to the live array leave the snapshot unchanged and are detected at save.
    /// </summary>
    private static ValueComparer<T> JsonComparer<T>() =>
        new((a, b) => JsonSerializer.Serialize(a, JsonOptions) == JsonSerializer.Serialize(b, JsonOptions),
            v => JsonSerializer.Serialize(v, JsonOptions).GetHashCode(),
            v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, JsonOptions), JsonOptions)!);
}
