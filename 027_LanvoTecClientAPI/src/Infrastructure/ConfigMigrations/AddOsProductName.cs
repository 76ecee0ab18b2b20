/*
 * Adds a nullable OsProductName string column to the Installation table of the ConfigContext
 * database and drops it on rollback. BuildTargetModel gives the full model right after that
 * change. Of the four migrations shown, its ID sorts first, so its Installation entity still lacks
 * the key columns and InstallationId that later migrations add.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations {
    /// <summary>
    /// Binds to ConfigContext; the ID fixes this as the earliest of these migrations in EF's
    /// ordering.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20191029120514_AddOsProductName")]
    public class AddOsProductName : Migration {
        /// <summary>
        /// Up changes a single column and touches no other table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The column is nullable, so existing installations keep null here and no default
            // value is needed.
            migrationBuilder.AddColumn<string>(
                name: "OsProductName",
                table: "Installation",
                nullable: true);

        }

        /// <summary>
        /// Inverse of Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Any product names stored since Up are lost along with the column.
            migrationBuilder.DropColumn(
                name: "OsProductName",
                table: "Installation");

        }

        /// <summary>
        /// Entities are referenced by name strings, so this snapshot keeps describing the schema as
        /// it stood at this point regardless of later class changes.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // Token table with an int Id generated on add and an optional ReferenceToken.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("ReferenceToken");

                b.HasKey("Id");

                b.ToTable("Token");
            });

            // One Configs row per ServiceName, since that is the whole key.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("Created");

                b.Property<byte[]>("Data");

                b.HasKey("ServiceName");

                b.ToTable("Configs");
            });

            // Installation at this point has its Identity key, OS description fields, Password and
            // RuntimeReported, and no key-material columns yet.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b => {
                b.Property<string>("Identity")
                    .ValueGeneratedOnAdd();

                b.Property<string>("BlobStorageLocation");

                b.Property<string>("Name");

                b.Property<string>("OsArch");

                b.Property<string>("OsDescription");

                // The column added by Up; like the other properties, it is listed alphabetically
                // by name.
                b.Property<string>("OsProductName");

                b.Property<string>("OsType");

                b.Property<string>("Password");

                // Non-nullable bool, so the underlying column must hold a value for every row.
                b.Property<bool>("RuntimeReported");

                b.HasKey("Identity");

                b.ToTable("Installation");
            });

            // ServiceName is the sole key, so one row per service name exists across all
            // installations.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                // Nullable string foreign key. It is indexed below and tied to
                // Installation.Identity in the relationships at the end.
                b.Property<string>("InstallationIdentity");

                b.Property<DateTime>("LastUpdated");

                b.Property<bool>("Reported");

                b.Property<string>("Version");

                b.HasKey("ServiceName");

                b.HasIndex("InstallationIdentity");

                b.ToTable("ServiceVersions");
            });

            // An order at this point holds only a Guid key generated on add and a Finished flag.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b => {
                b.Property<Guid>("ServiceVersionOrderId")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("Finished");

                b.HasKey("ServiceVersionOrderId");

                b.ToTable("ServiceVersionOrders");
            });

            // Update rows have an int key generated on add and a required Finished flag; Error,
            // InstallerPath, SetUpLink, Type and Version are optional strings.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Error");

                b.Property<bool>("Finished");

                b.Property<string>("InstallerPath");

                b.Property<string>("ServiceName");

                // Null here means the update belongs to no order; the column is indexed below.
                b.Property<Guid?>("ServiceVersionOrderId");

                b.Property<string>("SetUpLink");

                b.Property<string>("Type");

                b.Property<string>("Version");

                b.HasKey("Id");

                b.HasIndex("ServiceVersionOrderId");

                b.ToTable("Updates");
            });

            // Links ServiceVersion.InstallationIdentity to Installation.Identity and exposes the
            // rows as Installation.Services.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                    .WithMany("Services")
                    .HasForeignKey("InstallationIdentity");
            });

            // Update has no navigation to its order; ServiceVersionOrder reaches its updates
            // through Updates.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                    .WithMany("Updates")
                    .HasForeignKey("ServiceVersionOrderId");
            });
        }
    }
}
