using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dorrano.Identity.Shared.Dtos;
using System.Text.Json;

namespace BranoLin.Client.Worker.Service.Db.EntityConfiguration;

public partial class AdProvisioningConfigurationEntityConfiguration : IEntityTypeConfiguration<AdProvisioningConfigurationEntity>
{
    /// <summary>
    /// General defaults keep property names as written, so stored JSON must use the same casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General);

    private static void ConfigureConnectionSettings(
        OwnedNavigationBuilder<AdProvisioningConfigurationEntity, AdProvisioningConnectionSettingsDto> navigationBuilder)
    {
        navigationBuilder.Property(p => p.Host).IsRequired();
        navigationBuilder.Property(p => p.Domain).IsRequired();
        navigationBuilder.Property(p => p.Username).IsRequired();
        navigationBuilder.Property(p => p.Password).IsRequired();
    }

    private static void ConfigureOuSettings(
        OwnedNavigationBuilder<AdProvisioningConfigurationEntity, AdProvisioningOuSettingsDto> navigationBuilder)
    {
        navigationBuilder.Property(p => p.OuPath).IsRequired();
        // Optional, unlike OuPath; may be null when moving to an inactive OU is disabled.
        navigationBuilder.Property(p => p.InactiveOuPath);
        navigationBuilder.Property(p => p.MoveToInactiveOuEnabled).IsRequired();
        navigationBuilder.Property(p => p.DeleteFromInactiveOuEnabled).IsRequired();
        navigationBuilder.Property(p => p.InactiveOuPathRetentionDays);
        // Rows lacking the column get true, so deprovisioned users are disabled unless turned off.
        navigationBuilder.Property(p => p.DisableDeprovisionedUsers).IsRequired().HasDefaultValue(true);
    }
}
