/*
 * Maps the configuration entity. Its group-id and mapping arrays become JSON text columns with
 * change tracking by content. Its connection and OU settings become required owned types whose
 * properties are columns of this same table. The converter and comparer helpers match those in the
 * account configuration, and each class keeps its own private copy.
 */
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Dorrano.Identity.Shared.Dtos;
using System.Text.Json;

namespace BranoLin.Client.Worker.Service.Db.EntityConfiguration;

public partial class AdProvisioningConfigurationEntityConfiguration : IEntityTypeConfiguration<AdProvisioningConfigurationEntity>
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General);

    public void Configure(EntityTypeBuilder<AdProvisioningConfigurationEntity> builder)
    {
        // Stored as JSON text such as "[3,7]"; changing an element in place is seen through the
        // content comparer.
        builder.Property(p => p.AccountGroupIds).HasConversion(ToJson<long[]>(), JsonComparer<long[]>());
        builder.Property(p => p.RankSecurityGroupMappings).HasConversion(ToJson<RankSecurityGroupMappingDto[]>(), JsonComparer<RankSecurityGroupMappingDto[]>());

        // Both settings are stored in this table (columns ConnectionSettings_*, OuSettings_*).
        builder.OwnsOne(p => p.ConnectionSettings, ConfigureConnectionSettings);
        builder.OwnsOne(p => p.OuSettings, ConfigureOuSettings);
        // Marking both owned navigations required makes EF Core treat the settings as always
        // present on the owner, not as optional dependents that could come back null when their
        // columns are empty.
        builder.Navigation(p => p.ConnectionSettings).IsRequired();
        builder.Navigation(p => p.OuSettings).IsRequired();
    }

    private static ValueConverter<T, string> ToJson<T>() =>
        new(v => JsonSerializer.Serialize(v, JsonOptions), v => JsonSerializer.Deserialize<T>(v, JsonOptions)!);

    /// <summary>
    /// The snapshot is a fresh copy made by a JSON round trip, so mutating an element of the live
    /// array still counts as a change at save.
    /// </summary>
    private static ValueComparer<T> JsonComparer<T>() =>
        new((a, b) => JsonSerializer.Serialize(a, JsonOptions) == JsonSerializer.Serialize(b, JsonOptions),
            v => JsonSerializer.Serialize(v, JsonOptions).GetHashCode(),
            v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, JsonOptions), JsonOptions)!);

    private static void ConfigureConnectionSettings(
        OwnedNavigationBuilder<AdProvisioningConfigurationEntity, AdProvisioningConnectionSettingsDto> navigationBuilder)
    {
        // The four connection values map to columns that do not accept null.
        navigationBuilder.Property(p => p.Host).IsRequired();
        navigationBuilder.Property(p => p.Domain).IsRequired();
        navigationBuilder.Property(p => p.Username).IsRequired();
        navigationBuilder.Property(p => p.Password).IsRequired();
    }

    private static void ConfigureOuSettings(
        OwnedNavigationBuilder<AdProvisioningConfigurationEntity, AdProvisioningOuSettingsDto> navigationBuilder)
    {
        navigationBuilder.Property(p => p.OuPath).IsRequired();
        // This property and the retention-days property are only included in the mapping; whether
        // they may be null follows the convention for each property's declared type.
        navigationBuilder.Property(p => p.InactiveOuPath);
        navigationBuilder.Property(p => p.MoveToInactiveOuEnabled).IsRequired();
        navigationBuilder.Property(p => p.DeleteFromInactiveOuEnabled).IsRequired();
        navigationBuilder.Property(p => p.InactiveOuPathRetentionDays);
        // Rows lacking the column get true, so deprovisioned users are disabled unless turned off; the
        // value itself is always written, so a false (or a change back to true) is not taken for "unset".
        navigationBuilder.Property(p => p.DisableDeprovisionedUsers).IsRequired().HasDefaultValue(true).ValueGeneratedNever();
    }
}
