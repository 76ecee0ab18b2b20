/*
 * Adds three nullable text columns, OsArch, OsDescription and OsType, to the Installation table
 * behind ConfigContext, and drops them again on rollback. Its migration id sorts before the id of
 * AddBlobStorageLocation, so EF applies this migration first. For that reason its target model
 * lists the OS columns on Installation but not BlobStorageLocation. Up and Down touch only these
 * three columns.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using LanvoTec.Client.API.Model.Config.API;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    [DbContext(typeof(ConfigContext))]
    [Migration("20190809113041_Add os columns")]
    public class Addoscolumns : Migration
    {
        protected override void Up(
            MigrationBuilder migrationBuilder)
        {
            // Each column is nullable, so existing Installation rows are left with null values
            // rather than needing a default.
            migrationBuilder.AddColumn<string>(
                name: "OsArch",
                table: "Installation",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OsDescription",
                table: "Installation",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OsType",
                table: "Installation",
                nullable: true);
        }

        protected override void Down(
            MigrationBuilder migrationBuilder)
        {
            // The three columns are independent, so the order of the drops does not matter; any OS
            // details already stored are lost.
            migrationBuilder.DropColumn(
                name: "OsArch",
                table: "Installation");

            migrationBuilder.DropColumn(
                name: "OsDescription",
                table: "Installation");

            migrationBuilder.DropColumn(
                name: "OsType",
                table: "Installation");
        }

        /// <summary>
        /// Snapshot of the model after Up. It must agree with the columns Up creates, and its
        /// tables differ from those in AddBlobStorageLocation only in lacking BlobStorageLocation
        /// on Installation.
        /// </summary>
        protected override void BuildTargetModel(
            ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.ClientToken",
                b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ReferenceToken");

                    b.HasKey("Id");

                    b.ToTable("Token");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.Config",
                b =>
                {
                    // Config and ServiceVersion are both keyed by ServiceName alone, so each of
                    // those tables holds at most one row per service name across all
                    // installations.
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<byte[]>("Data");

                    b.HasKey("ServiceName");

                    b.ToTable("Configs");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.Installation",
                b =>
                {
                    b.Property<string>("Identity")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.Property<string>("OsArch");

                    b.Property<string>("OsDescription");

                    b.Property<string>("OsType");

                    b.Property<string>("Password");

                    b.HasKey("Identity");

                    b.ToTable("Installation");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.ServiceVersion",
                b =>
                {
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("InstallationIdentity");

                    b.Property<DateTime>("LastUpdated");

                    b.Property<string>("Version");

                    b.HasKey("ServiceName");

                    // Indexes the foreign key column, so finding the services of one installation
                    // by InstallationIdentity need not scan all of ServiceVersions.
                    b.HasIndex("InstallationIdentity");

                    b.ToTable("ServiceVersions");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.ServiceVersion",
                b =>
                {
                    // For example, a ServiceVersion whose InstallationIdentity is "abc" joins to
                    // the Installation whose Identity is "abc" and appears in that installation's
                    // Services collection.
                    b.HasOne("LanvoTec.Client.API.Model.Config.API.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });
#pragma warning restore 612, 618
        }
    }
}
