/*
 * An Entity Framework Core migration that renames the account password column to
 * ProvisioningPassword, adds a nullable timestamp column for moving an account to an inactive
 * directory entry, and creates a table for provisioning configurations. Up applies these changes
 * and Down reverses them in the opposite order. BuildTargetModel records the full model as it
 * stands after this migration, and EF Core compares it with the model when the next migration is
 * created. The two owned settings objects, OuSettings and ConnectionSettings, are stored as
 * prefixed columns in the configuration table rather than in tables of their own.
 */
#nullable disable

using System;
using BranoLin.Client.Worker.Service.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoLin.Client.Worker.Service.Migrations;

/// <inheritdoc />
[DbContext(typeof(BranoLinProvisioningContext))]
[Migration("20250527144325_StoreAdProvisioningConfig")]
public class StoreAdProvisioningConfig : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is renamed rather than dropped and added again, so stored passwords keep
        // their values under the new name.
        migrationBuilder.RenameColumn("Password", "AccountToBeProvisionedEntities", "ProvisioningPassword");

        // The column is nullable, so existing rows get null and no default value is needed.
        migrationBuilder.AddColumn<DateTimeOffset>("MovedToInactiveDirectoryEntryAt", "AccountToBeProvisionedEntities", "TEXT", nullable: true);

        // The OuSettings_ and ConnectionSettings_ columns hold the two owned types mapped into
        // this same table. Each column name is the navigation name, an underscore and the property
        // name, which matches the OwnsOne and ToTable calls in BuildTargetModel.
        migrationBuilder.CreateTable(name: "AdProvisioningConfigurations", columns: table => new
                    {
            Id = table.Column<Guid>("TEXT", nullable: false),
            AccountGroupIds = table.Column<string>("TEXT", nullable: false),
            Name = table.Column<string>("TEXT", nullable: false),
            OuSettings_OuPath = table.Column<string>("TEXT", nullable: false),
            OuSettings_MoveToInactiveOuEnabled = table.Column<bool>("INTEGER", nullable: false),
            OuSettings_InactiveOuPath = table.Column<string>("TEXT", nullable: true),
            OuSettings_DeleteFromInactiveOuEnabled = table.Column<bool>("INTEGER", nullable: false),
            OuSettings_InactiveOuPathRetentionDays = table.Column<int>("INTEGER", nullable: false),
            ConnectionSettings_Host = table.Column<string>("TEXT", nullable: false),
            ConnectionSettings_Domain = table.Column<string>("TEXT", nullable: false),
            ConnectionSettings_Username = table.Column<string>("TEXT", nullable: false),
            ConnectionSettings_Password = table.Column<string>("TEXT", nullable: false),
            CreatedAt = table.Column<DateTimeOffset>("TEXT", nullable: false),
            LastUpdatedAt = table.Column<DateTimeOffset>("TEXT", nullable: false),
            DeletedAt = table.Column<DateTimeOffset>("TEXT", nullable: true),
        },
        constraints: table => table.PrimaryKey("PK_AdProvisioningConfigurations", x => x.Id));
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table deletes every stored configuration, including connection credentials,
        // and rolling back does not bring them back.
        migrationBuilder.DropTable("AdProvisioningConfigurations");

        // Any values in this column are lost when it is dropped. The rename below then restores
        // the old column name with its data intact.
        migrationBuilder.DropColumn("MovedToInactiveDirectoryEntryAt", "AccountToBeProvisionedEntities");

        migrationBuilder.RenameColumn("ProvisioningPassword", "AccountToBeProvisionedEntities", "Password");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

        // Entities are named by full type-name string rather than by CLR type, so this snapshot
        // still builds if the entity classes are later renamed or changed.
        modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AccountToBeProvisionedEntity", b =>
            {
                // ValueGeneratedOnAdd lets EF Core assign a new Guid when an entity is added with
                // an empty key.
                b.Property<System.Guid>("Id")
                                                .ValueGeneratedOnAdd()
                                                .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("CreatedAt")
                                                .HasColumnType("TEXT");

                b.Property<long>("CsId")
                                                .HasColumnType("INTEGER");

                b.Property<DateTimeOffset?>("DeletedAt")
                                                .HasColumnType("TEXT");

                b.Property<string>("Email")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                b.Property<string>("GroupIds")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                b.Property<bool>("HasHire")
                                                .HasColumnType("INTEGER");

                b.Property<bool>("IsStationary")
                                                .HasColumnType("INTEGER");

                b.Property<DateTimeOffset>("LastUpdatedAt")
                                                .HasColumnType("TEXT");

                // This property matches the nullable column added in Up. DateTimeOffset? maps to a
                // nullable TEXT column.
                b.Property<DateTimeOffset?>("MovedToInactiveDirectoryEntryAt")
                                                .HasColumnType("TEXT");

                b.Property<string>("Name")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                // This is the renamed Password column. IsRequired matches the existing
                // non-nullable column, so the rename does not change nullability.
                b.Property<string>("ProvisioningPassword")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                // Rank has no IsRequired call, so it maps to a nullable column, unlike the other
                // string properties.
                b.Property<string>("Rank")
                                                .HasColumnType("TEXT");

                b.Property<string>("UserFields")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("AccountToBeProvisionedEntities");
                });

        // Only scalar properties are configured here. The owned settings are added by a second
        // Entity call for the same type name, and EF Core merges both calls into one entity.
        modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AdProvisioningConfigurationEntity", b =>
            {
                // The owned types below use this key as their own key and as their foreign key, so
                // each configuration row carries exactly one set of each kind of settings.
                b.Property<System.Guid>("Id")
                                                .ValueGeneratedOnAdd()
                                                .HasColumnType("TEXT");

                b.Property<string>("AccountGroupIds")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("CreatedAt")
                                                .HasColumnType("TEXT");

                b.Property<DateTimeOffset?>("DeletedAt")
                                                .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("LastUpdatedAt")
                                                .HasColumnType("TEXT");

                b.Property<string>("Name")
                                                .IsRequired()
                                                .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("AdProvisioningConfigurations");
                });

        // This block targets the same entity name as the one above and adds the two owned
        // navigations to it.
        modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AdProvisioningConfigurationEntity", b =>
            {
                // ConnectionSettings belongs to its owner and has no identity of its own. ToTable
                // with the owner's table name below stores its four properties as
                // ConnectionSettings_ columns in the configuration row.
                b.OwnsOne("Dorrano.Identity.Shared.Dtos.AdProvisioningConnectionSettingsDto", "ConnectionSettings", b1 =>
                    {
                        // This is a shadow key property with no column of its own; it shares the
                        // owner's Id column because both are mapped to the same table.
                        b1.Property<System.Guid>("AdProvisioningConfigurationEntityId")
                                                        .HasColumnType("TEXT");

                        b1.Property<string>("Domain")
                                                        .IsRequired()
                                                        .HasColumnType("TEXT");

                        b1.Property<string>("Host")
                                                        .IsRequired()
                                                        .HasColumnType("TEXT");

                        b1.Property<string>("Password")
                                                        .IsRequired()
                                                        .HasColumnType("TEXT");

                        b1.Property<string>("Username")
                                                        .IsRequired()
                                                        .HasColumnType("TEXT");

                        b1.HasKey("AdProvisioningConfigurationEntityId");

                        b1.ToTable("AdProvisioningConfigurations");

                        // WithOwner with this foreign key ties each owned instance to the
                        // configuration row that has the same Id.
                        b1.WithOwner()
                                                        .HasForeignKey("AdProvisioningConfigurationEntityId");
                    });

                b.OwnsOne("Dorrano.Identity.Shared.Dtos.AdProvisioningOuSettingsDto", "OuSettings", b1 =>
                    {
                        b1.Property<System.Guid>("AdProvisioningConfigurationEntityId")
                                                        .HasColumnType("TEXT");

                        b1.Property<bool>("DeleteFromInactiveOuEnabled")
                                                        .HasColumnType("INTEGER");

                        // InactiveOuPath is the only owned string property without IsRequired,
                        // which is why Up creates OuSettings_InactiveOuPath as nullable.
                        b1.Property<string>("InactiveOuPath")
                                                        .HasColumnType("TEXT");

                        // The retention day count is stored as an INTEGER, and no range is
                        // enforced at the model level.
                        b1.Property<int>("InactiveOuPathRetentionDays")
                                                        .HasColumnType("INTEGER");

                        b1.Property<bool>("MoveToInactiveOuEnabled")
                                                        .HasColumnType("INTEGER");

                        // OuPath is required, so OuSettings_OuPath is created as non-nullable.
                        b1.Property<string>("OuPath")
                                                        .IsRequired()
                                                        .HasColumnType("TEXT");

                        b1.HasKey("AdProvisioningConfigurationEntityId");

                        b1.ToTable("AdProvisioningConfigurations");

                        b1.WithOwner()
                                                        .HasForeignKey("AdProvisioningConfigurationEntityId");
                    });

                // A required navigation means a configuration cannot be saved without its
                // ConnectionSettings. This also lets the owned columns stay non-nullable instead
                // of being made nullable for an absent owned object.
                b.Navigation("ConnectionSettings")
                                                .IsRequired();

                // The same rule applies to OuSettings, so its non-nullable columns such as the two
                // Enabled flags and the retention days always receive values.
                b.Navigation("OuSettings")
                                                .IsRequired();
            });
#pragma warning restore 612, 618
    }
}
