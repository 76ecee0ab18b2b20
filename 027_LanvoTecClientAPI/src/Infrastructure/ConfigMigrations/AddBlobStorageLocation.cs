/*
 * Adds a nullable text column, BlobStorageLocation, to the Installation table of the database
 * behind ConfigContext, and removes it again on rollback. Up and Down are exact inverses, so the
 * migration can be applied and reverted repeatedly. BuildTargetModel records the whole entity
 * model as it stands after Up, with Installation now carrying the new property beside its earlier
 * columns.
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
    [Migration("20190902132740_AddBlobStorageLocation")]
    public class AddBlobStorageLocation : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in Installation simply get null and no
            // default value is needed for the column to be added.
            migrationBuilder.AddColumn<string>(
                name: "BlobStorageLocation",
                table: "Installation",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every location stored in it, so reverting this
            // migration loses that data.
            migrationBuilder.DropColumn(
                name: "BlobStorageLocation",
                table: "Installation");
        }

        /// <summary>
        /// Describes the model after Up, which EF treats as this migration's target state; it has
        /// to agree with the column Up creates.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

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
                    // Identity is the string key of Installation and the target of the foreign key
                    // from ServiceVersion declared below.
                    b.Property<string>("Identity")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BlobStorageLocation");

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

                    b.HasIndex("InstallationIdentity");

                    b.ToTable("ServiceVersions");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Model.Config.API.ServiceVersion",
                b =>
                {
                    // InstallationIdentity is a nullable string, so the link is optional: a
                    // ServiceVersion with a null InstallationIdentity belongs to no installation.
                    b.HasOne("LanvoTec.Client.API.Model.Config.API.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });
#pragma warning restore 612, 618
        }
    }
}
