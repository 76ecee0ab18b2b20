/*
 * Adds ErrorText, a nullable string, and RetryCount, a required int, to the ServiceVersionOrders
 * table, and removes both on rollback. Of the four migrations shown, it is the only one that
 * changes a table other than Installation. Its ID sorts last of them, so BuildTargetModel shows
 * Installation with every column the earlier migrations added, plus the two new
 * ServiceVersionOrder properties.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations {
    /// <summary>
    /// Binds to ConfigContext; the ID places this migration after AddInstallationId in EF's
    /// ordering.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20200317113503_AddRetryCountAndErrorText")]
    public class AddRetryCountAndErrorText : Migration {
        /// <summary>
        /// Both changes target ServiceVersionOrders; Installation and the other tables are left as
        /// they are.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Nullable, so orders already stored start with no error text.
            migrationBuilder.AddColumn<string>(
                name: "ErrorText",
                table: "ServiceVersionOrders",
                nullable: true);

            // A required int needs a default for existing rows, so every order already stored gets
            // a count of 0, the same value an int holds before anything is assigned.
            migrationBuilder.AddColumn<int>(
                name: "RetryCount",
                table: "ServiceVersionOrders",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Reverses Up by dropping both columns; any counts and error texts recorded since then are
        /// discarded.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Removed first, though nothing links the two columns, so the order has no effect.
            migrationBuilder.DropColumn(
                name: "ErrorText",
                table: "ServiceVersionOrders");

            migrationBuilder.DropColumn(
                name: "RetryCount",
                table: "ServiceVersionOrders");
        }

        /// <summary>
        /// Complete model after Up. It matches the AddInstallationId snapshot except for ErrorText
        /// and RetryCount on ServiceVersionOrder.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            // Annotation only; it creates no schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // ClientToken still maps to Token with an int Id generated on add.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("ReferenceToken");

                b.HasKey("Id");

                b.ToTable("Token");
            });

            // Configs keyed by ServiceName, with one Created and Data pair per service.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("Created");

                b.Property<byte[]>("Data");

                b.HasKey("ServiceName");

                b.ToTable("Configs");
            });

            // Installation now carries the OS fields, the key-material columns and InstallationId
            // from the earlier migrations, still keyed by the string Identity.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b => {
                b.Property<string>("Identity")
                    .ValueGeneratedOnAdd();

                b.Property<string>("BlobStorageLocation");

                // Required Guid, matching the non-nullable column AddInstallationId created.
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

            // Unchanged: keyed by ServiceName alone, with an optional link to an installation.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.Property<string>("ServiceName")
                    .ValueGeneratedOnAdd();

                b.Property<string>("InstallationIdentity");

                b.Property<DateTime>("LastUpdated");

                b.Property<bool>("Reported");

                b.Property<string>("Version");

                b.HasKey("ServiceName");

                b.HasIndex("InstallationIdentity");

                b.ToTable("ServiceVersions");
            });

            // The entity this migration alters; its key stays a Guid generated on add.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b => {
                b.Property<Guid>("ServiceVersionOrderId")
                    .ValueGeneratedOnAdd();

                // No required flag, matching the nullable column from Up.
                b.Property<string>("ErrorText");

                b.Property<bool>("Finished");

                // int is non-nullable, matching nullable: false in Up, so every row carries a
                // count.
                b.Property<int>("RetryCount");

                b.HasKey("ServiceVersionOrderId");

                b.ToTable("ServiceVersionOrders");
            });

            // Update is unchanged by this migration.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Error");

                b.Property<bool>("Finished");

                b.Property<string>("InstallerPath");

                b.Property<string>("ServiceName");

                // The only foreign key into ServiceVersionOrders. It is nullable and indexed
                // below, so adding order columns leaves Update untouched.
                b.Property<Guid?>("ServiceVersionOrderId");

                b.Property<string>("SetUpLink");

                b.Property<string>("Type");

                b.Property<string>("Version");

                b.HasKey("Id");

                b.HasIndex("ServiceVersionOrderId");

                b.ToTable("Updates");
            });

            // Optional link from ServiceVersion to Installation, exposed on Installation as
            // Services.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                    .WithMany("Services")
                    .HasForeignKey("InstallationIdentity");
            });

            // Update points to its order by foreign key only; the order lists its rows as Updates.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b => {
                b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                    .WithMany("Updates")
                    .HasForeignKey("ServiceVersionOrderId");
            });
        }
    }
}
