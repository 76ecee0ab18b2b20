/*
 * Adds a nullable AssemblyProductVersion column to the ServiceVersions table of the ConfigContext
 * database, and drops it again on rollback. Up and Down are the two directions EF Core runs when
 * it moves the schema forward or back. BuildTargetModel records the whole model as it stands once
 * Up has run. That model is metadata for EF Core and sends no SQL to the database. Its
 * StatusReport entity is absent because that table arrives in a later migration.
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
    /// The DbContext attribute ties this migration to ConfigContext. EF Core sorts migrations by
    /// the Migration id and applies them in ascending order, so this id fixes where the column
    /// change falls in the sequence.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20211220130438_AddAssemblyProductVersion")]
    public class AddAssemblyProductVersion : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in ServiceVersions take null and no default
            // value is needed for the ALTER to succeed.
            migrationBuilder.AddColumn<string>(
                name: "AssemblyProductVersion",
                table: "ServiceVersions",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every AssemblyProductVersion value stored in it, and
            // re-running Up does not bring them back.
            migrationBuilder.DropColumn(
                name: "AssemblyProductVersion",
                table: "ServiceVersions");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Only the tooling annotation is recorded here; the relational shape comes from the
            // Entity calls that follow.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // Entities are named by string, so this snapshot keeps the model as it stood here even
            // if the entity classes later change.
            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b =>
                {
                    // An int key with ValueGeneratedOnAdd is filled by the database on insert, so
                    // new rows leave Id at zero.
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
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    // Mapped as a plain string with no IsRequired, so it matches the nullable
                    // column that Up adds.
                    b.Property<string>("AssemblyProductVersion");

                    b.Property<string>("InstallationIdentity");

                    b.Property<DateTime>("LastUpdated");

                    b.Property<bool>("Reported");

                    b.Property<string>("Version");

                    b.HasKey("ServiceName");

                    // This index backs the InstallationIdentity foreign key that is declared
                    // further down.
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

                    b.HasIndex("ServiceVersionOrderId");

                    b.ToTable("Updates");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b =>
                {
                    // Optional one-to-many relationship: InstallationIdentity is a nullable
                    // string, so a ServiceVersion may have no Installation, and each Installation
                    // lists its rows through Services.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    // No navigation is named on the Update side; the nullable Guid?
                    // ServiceVersionOrderId makes the link optional, and the order reaches its
                    // updates through Updates.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                        .WithMany("Updates")
                        .HasForeignKey("ServiceVersionOrderId");
                });
        }
    }
}
