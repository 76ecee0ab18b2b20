/*
 * Adds three columns to the Installation table of the ConfigContext database: optional PrivateKey
 * and PublicKey strings and a required PublicKeySentToServer flag. Down drops all three again.
 * BuildTargetModel spells out the complete model once Up has run. Its ID sorts after
 * AddOsProductName and before AddInstallationId, so this snapshot already contains OsProductName
 * but not yet InstallationId.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations {
    /// <summary>
    /// The ID places this migration between AddOsProductName and AddInstallationId in EF's
    /// ordering; both attributes must stay as they are for databases that have already applied it.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20191216074359_AddKeys")]
    public class AddKeys : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Both key columns are nullable, so existing rows need no default and simply hold null
            // until values are written.
            migrationBuilder.AddColumn<string>(
                name: "PrivateKey",
                table: "Installation",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublicKey",
                table: "Installation",
                nullable: true);

            // A non-null bool column needs a default for rows already present; false puts every
            // existing installation in the not-sent state.
            migrationBuilder.AddColumn<bool>(
                name: "PublicKeySentToServer",
                table: "Installation",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Drops the same three columns Up created. None depends on another, so their order does
        /// not matter, but any data in them is discarded.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropColumn(
                name: "PrivateKey",
                table: "Installation");

            migrationBuilder.DropColumn(
                name: "PublicKey",
                table: "Installation");

            migrationBuilder.DropColumn(
                name: "PublicKeySentToServer",
                table: "Installation");
        }

        /// <summary>
        /// Describes the model after Up: the same entities as the AddOsProductName snapshot, with
        /// PrivateKey, PublicKey and PublicKeySentToServer added to Installation.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            // A version annotation on the model only; no table or column comes from it.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // ClientToken maps to the table Token rather than a pluralized name, and its int Id is
            // generated when a row is added.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("ReferenceToken");

                b.HasKey("Id");

                b.ToTable("Token");
            });

            // Config rows live in Configs, keyed by ServiceName, with a Created timestamp and
            // binary Data.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("Created");

                b.Property<byte[]>("Data");

                b.HasKey("ServiceName");

                b.ToTable("Configs");
            });

            // Installation's key is the string Identity, marked as generated on add; no other
            // column here is part of a key or an index.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b => {
                b.Property<string>("Identity")
                    .ValueGeneratedOnAdd();

                b.Property<string>("BlobStorageLocation");

                b.Property<string>("Name");

                b.Property<string>("OsArch");

                b.Property<string>("OsDescription");

                b.Property<string>("OsProductName");

                b.Property<string>("OsType");

                b.Property<string>("Password");

                // The two key strings have no required flag, matching the nullable columns added
                // in Up.
                b.Property<string>("PrivateKey");

                b.Property<string>("PublicKey");

                // bool is not nullable, matching nullable: false in Up, so this property never
                // reads a null.
                b.Property<bool>("PublicKeySentToServer");

                b.Property<bool>("RuntimeReported");

                b.HasKey("Identity");

                b.ToTable("Installation");
            });

            // ServiceVersion rows carry a non-null LastUpdated and Reported; Version and
            // InstallationIdentity may be null.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<string>("InstallationIdentity");

                b.Property<DateTime>("LastUpdated");

                b.Property<bool>("Reported");

                b.Property<string>("Version");

                // ServiceName alone is the key. InstallationIdentity is only an indexed foreign
                // key, not part of it.
                b.HasKey("ServiceName");

                b.HasIndex("InstallationIdentity");

                b.ToTable("ServiceVersions");
            });

            // Guid key generated on add, so EF can assign it before the insert is sent.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b => {
                b.Property<Guid>("ServiceVersionOrderId")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("Finished");

                b.HasKey("ServiceVersionOrderId");

                b.ToTable("ServiceVersionOrders");
            });

            // Update keeps an int key generated on add and a required Finished flag; its other
            // strings are optional.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Error");

                b.Property<bool>("Finished");

                b.Property<string>("InstallerPath");

                b.Property<string>("ServiceName");

                // Nullable foreign key into ServiceVersionOrders, indexed just below.
                b.Property<Guid?>("ServiceVersionOrderId");

                b.Property<string>("SetUpLink");

                b.Property<string>("Type");

                b.Property<string>("Version");

                b.HasKey("Id");

                b.HasIndex("ServiceVersionOrderId");

                b.ToTable("Updates");
            });

            // InstallationIdentity references Installation's key Identity. Both are strings, so
            // the types line up, and the relationship is optional because the column allows null.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                    .WithMany("Services")
                    .HasForeignKey("InstallationIdentity");
            });

            // Only the principal type is named, so Update has no navigation property, while
            // ServiceVersionOrder exposes its rows as Updates.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                    .WithMany("Updates")
                    .HasForeignKey("ServiceVersionOrderId");
            });
        }
    }
}
