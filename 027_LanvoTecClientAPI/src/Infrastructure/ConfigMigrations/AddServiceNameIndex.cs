/*
 * Adds a non-unique index on StatusReports.ServiceName and removes it on rollback.
 * BuildTargetModel repeats the full model, and its only difference from the model of
 * AddStatusReports is the HasIndex call on StatusReport. Up can only succeed after the
 * StatusReports table exists. The Migration id sorts after the one that creates that table, so EF
 * Core applies that migration first and reverts this one before it.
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
    /// Because this id sorts after AddStatusReports, an update that applies both runs the table
    /// creation first and then this index.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20220829114931_AddServiceNameIndex")]
    public class AddServiceNameIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is not unique, so several reports may share one ServiceName. Lookups by
            // service name can use the index instead of scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_StatusReports_ServiceName",
                table: "StatusReports",
                column: "ServiceName");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the index is removed; the StatusReports table and its rows stay until the table
            // migration is reverted too.
            migrationBuilder.DropIndex(
                name: "IX_StatusReports_ServiceName",
                table: "StatusReports");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The model below is complete and not a delta, so each entity appears here again even
            // if this migration does not touch it.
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
                    // A string key marked ValueGeneratedOnAdd; the entries match the earlier
                    // migrations, so this migration adds no schema change to ServiceVersions.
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
                    // EF Core fills a Guid key on the client when it is left as Guid.Empty, so
                    // StatusReport rows need no value from the database.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired maps to a NOT NULL column, which matches the nullable: false that
                    // AddStatusReports gave JsonData and ServiceName.
                    b.Property<string>("JsonData")
                        .IsRequired();

                    b.Property<string>("ServiceName")
                        .IsRequired();

                    b.Property<DateTime>("Updated");

                    b.HasKey("Id");

                    // This is the entry that Up puts into the database; without it, the model
                    // would no longer match the schema after the index exists.
                    b.HasIndex("ServiceName");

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

                    // Nullable Guid? foreign key, so an Update can exist without a
                    // ServiceVersionOrder.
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
                    // Installation is optional for a ServiceVersion because InstallationIdentity
                    // can be null; the reverse collection is Services.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    // The relationship is defined only from the ServiceVersionOrder side through
                    // Updates; deleting an order is governed by EF Core's default for optional
                    // relationships.
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                        .WithMany("Updates")
                        .HasForeignKey("ServiceVersionOrderId");
                });
        }
    }
}
