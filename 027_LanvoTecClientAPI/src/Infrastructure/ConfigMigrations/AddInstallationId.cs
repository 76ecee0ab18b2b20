/*
 * Adds a required Guid column, InstallationId, to the Installation table of the ConfigContext
 * database, and drops it again on rollback. Up and Down are exact inverses over that one column.
 * BuildTargetModel records every entity, key, index and relationship as they stand once Up has
 * run, and EF uses this as the migration's target model. Compared with the AddKeys snapshot, whose
 * ID sorts earlier so EF applies it first, Installation is the only entity that gains a property.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations {
    /// <summary>
    /// DbContext binds the migration to ConfigContext. The Migration ID is what EF sorts migrations
    /// by and stores in its history table once applied, so renaming it makes an already migrated
    /// database treat the migration as new.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20200130130930_AddInstallationId")]
    public class AddInstallationId : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The column is non-nullable, so rows already in Installation need a value. Each one
            // receives the single constant default below, which means every pre-existing
            // installation shares one InstallationId until it is overwritten.
            migrationBuilder.AddColumn<Guid>(
                name: "InstallationId",
                table: "Installation",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));
        }

        /// <summary>
        /// Reverses Up by dropping the column. Stored identifiers are lost, and reapplying Up gives
        /// every row the shared default again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropColumn(
                name: "InstallationId",
                table: "Installation");
        }

        /// <summary>
        /// Entity types are named by string rather than by CLR type, so this description of the
        /// schema after Up stays fixed even if the entity classes change later.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            // Records the product version string the model was captured with; it does not affect
            // the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // Maps ClientToken to the table named Token, keyed by an int Id that is generated on
            // add; ReferenceToken is optional.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("ReferenceToken");

                b.HasKey("Id");

                b.ToTable("Token");
            });

            // Configs are keyed by ServiceName alone, so each service name holds at most one
            // Created/Data pair; Data is raw bytes.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("Created");

                b.Property<byte[]>("Data");

                b.HasKey("ServiceName");

                b.ToTable("Configs");
            });

            // Keyed by the string Identity, not by the new Guid column.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b => {
                b.Property<string>("Identity")
                    .ValueGeneratedOnAdd();

                b.Property<string>("BlobStorageLocation");

                // The column Up adds. It is neither part of the key nor indexed, so nothing here
                // stops two installations from holding the same value.
                b.Property<Guid>("InstallationId");

                b.Property<string>("Name");

                b.Property<string>("OsArch");

                b.Property<string>("OsDescription");

                b.Property<string>("OsProductName");

                b.Property<string>("OsType");

                b.Property<string>("Password");

                b.Property<string>("PrivateKey");

                b.Property<string>("PublicKey");

                b.Property<bool>("PublicKeySentToServer");

                b.Property<bool>("RuntimeReported");

                b.HasKey("Identity");

                b.ToTable("Installation");
            });

            // ServiceName is the sole key, so a service name can appear only once in
            // ServiceVersions even when rows point at different installations.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<string>("InstallationIdentity");

                b.Property<DateTime>("LastUpdated");

                b.Property<bool>("Reported");

                b.Property<string>("Version");

                b.HasKey("ServiceName");

                // Index on the foreign key column used by the Installation relationship declared
                // further down.
                b.HasIndex("InstallationIdentity");

                b.ToTable("ServiceVersions");
            });

            // At this stage an order holds only its Guid key, generated on add, and a Finished
            // flag.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b => {
                b.Property<Guid>("ServiceVersionOrderId")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("Finished");

                b.HasKey("ServiceVersionOrderId");

                b.ToTable("ServiceVersionOrders");
            });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Error");

                b.Property<bool>("Finished");

                b.Property<string>("InstallerPath");

                b.Property<string>("ServiceName");

                // Nullable, so an Update can exist without belonging to any ServiceVersionOrder.
                b.Property<Guid?>("ServiceVersionOrderId");

                b.Property<string>("SetUpLink");

                b.Property<string>("Type");

                b.Property<string>("Version");

                b.HasKey("Id");

                b.HasIndex("ServiceVersionOrderId");

                b.ToTable("Updates");
            });

            // Relationships come after all entity definitions so every referenced type is already
            // known. InstallationIdentity is a nullable string, which makes the link optional, and
            // Installation sees these rows as its Services collection.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                    .WithMany("Services")
                    .HasForeignKey("InstallationIdentity");
            });

            // HasOne names only the principal type, so Update has just the foreign key and no
            // navigation back, while ServiceVersionOrder lists its rows as Updates.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                    .WithMany("Updates")
                    .HasForeignKey("ServiceVersionOrderId");
            });
        }
    }
}
