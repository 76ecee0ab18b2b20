/*
 * Creates the StatusReports table, which has a Guid primary key and non-null JsonData, Updated and
 * ServiceName columns, and drops it on rollback. BuildTargetModel gives the model after Up: it is
 * the previous model plus a StatusReport entity, with no index on ServiceName yet. That index
 * comes from the later AddServiceNameIndex migration. Its Down has to run before this Down, and EF
 * Core follows that order when it reverts past both.
 */
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using LanvoTec.Client.API.Infrastructure;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    /// <summary>
    /// Bound to ConfigContext; the id places this migration after AddAssemblyProductVersion and
    /// before AddServiceNameIndex when EF Core sorts by id.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20220819111203_AddStatusReports")]
    public class AddStatusReports : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is declared nullable: false, so inserts without JsonData, Updated or
            // ServiceName fail at the database as well as at EF Core's required checks.
            migrationBuilder.CreateTable(
                name: "StatusReports",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    JsonData = table.Column<string>(nullable: false),
                    Updated = table.Column<DateTime>(nullable: false),
                    ServiceName = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // The Id column alone forms the key, so each report is one row and ServiceName
                    // may repeat across rows.
                    table.PrimaryKey("PK_StatusReports", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all stored reports. If the ServiceName index still
            // exists, it is reverted first because EF Core undoes migrations in reverse id order.
            migrationBuilder.DropTable(
                name: "StatusReports");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // This model is stored with the migration so EF Core knows the shape of the model once
            // this step has been applied.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ReferenceToken");

                    b.HasKey("Id");

                    b.ToTable("Token");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b =>
                {
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<byte[]>("Data");

                    b.HasKey("ServiceName");

                    b.ToTable("Configs");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b =>
                {
                    b.Property<string>("Identity")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BlobStorageLocation");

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

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b =>
                {
                    // The ServiceVersion entries match the preceding migration, including
                    // AssemblyProductVersion, since this step changes only StatusReports.
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AssemblyProductVersion");

                    b.Property<string>("InstallationIdentity");

                    b.Property<DateTime>("LastUpdated");

                    b.Property<bool>("Reported");

                    b.Property<string>("Version");

                    b.HasKey("ServiceName");

                    b.HasIndex("InstallationIdentity");

                    b.ToTable("ServiceVersions");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b =>
                {
                    b.Property<Guid>("ServiceVersionOrderId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ErrorText");

                    b.Property<bool>("Finished");

                    b.Property<int>("RetryCount");

                    b.HasKey("ServiceVersionOrderId");

                    b.ToTable("ServiceVersionOrders");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.StatusReport", b =>
                {
                    // Guid key set by EF Core on the client when left empty, which matches the
                    // non-nullable Id column created in Up.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired here mirrors nullable: false in Up; if they differed, the next
                    // model diff would report a change to the column.
                    b.Property<string>("JsonData")
                        .IsRequired();

                    b.Property<string>("ServiceName")
                        .IsRequired();

                    // A non-nullable DateTime, which matches the Updated column that Up creates.
                    b.Property<DateTime>("Updated");

                    b.HasKey("Id");

                    // No HasIndex on ServiceName appears here, which matches Up creating only the
                    // table and its key.
                    b.ToTable("StatusReports");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Error");

                    b.Property<bool>("Finished");

                    b.Property<string>("InstallerPath");

                    b.Property<string>("ServiceName");

                    b.Property<Guid?>("ServiceVersionOrderId");

                    b.Property<string>("SetUpLink");

                    b.Property<string>("Type");

                    b.Property<string>("Version");

                    b.HasKey("Id");

                    // The index on the Update foreign key was already part of the model and is not
                    // touched by this migration.
                    b.HasIndex("ServiceVersionOrderId");

                    b.ToTable("Updates");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b =>
                {
                    // Optional link from ServiceVersion to Installation through the nullable
                    // InstallationIdentity; an Installation holds many through Services.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    // Update has no navigation back to its order. The nullable
                    // ServiceVersionOrderId lets an Update exist without one, and
                    // ServiceVersionOrder reaches its rows through Updates.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                        .WithMany("Updates")
                        .HasForeignKey("ServiceVersionOrderId");
                });
        }
    }
}
