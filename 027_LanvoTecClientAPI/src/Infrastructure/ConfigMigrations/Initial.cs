/*
 * Creates the starting schema: a per-service binary config store, the installation record keyed by
 * its identity string, a token table, and a per-service version table that may point at an
 * installation. The columns carry no explicit store type, so the provider derives each one from
 * its CLR type.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    /// <summary>
    /// The four tables that "Add os columns" and the later steps build on, as they stood before it.
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20190801000000_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Configs",
                columns: table => new
                {
                    ServiceName = table.Column<string>(nullable: false),
                    Created = table.Column<DateTime>(nullable: false),
                    Data = table.Column<byte[]>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Configs", x => x.ServiceName));

            migrationBuilder.CreateTable(
                name: "Installation",
                columns: table => new
                {
                    Identity = table.Column<string>(nullable: false),
                    Password = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Installation", x => x.Identity));

            // Token's key is the only one generated by SQLite, through the Autoincrement
            // annotation; the other tables use natural string keys.
            migrationBuilder.CreateTable(
                name: "Token",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReferenceToken = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Token", x => x.Id));

            migrationBuilder.CreateTable(
                name: "ServiceVersions",
                columns: table => new
                {
                    ServiceName = table.Column<string>(nullable: false),
                    InstallationIdentity = table.Column<string>(nullable: true),
                    Version = table.Column<string>(nullable: true),
                    LastUpdated = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    // ServiceVersions is keyed by service name alone, so each service has one
                    // version row whatever installation it names.
                    table.PrimaryKey("PK_ServiceVersions", x => x.ServiceName);
                    // Restrict stops an Installation row from being deleted while a
                    // ServiceVersions row still points at it.
                    table.ForeignKey(
                        name: "FK_ServiceVersions_Installation_InstallationIdentity",
                        column: x => x.InstallationIdentity,
                        principalTable: "Installation",
                        principalColumn: "Identity",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ServiceVersions_InstallationIdentity",
                table: "ServiceVersions",
                column: "InstallationIdentity");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "Configs");
            // ServiceVersions is dropped before Installation because its foreign key points there;
            // Configs and Token have no links.
            migrationBuilder.DropTable(name: "ServiceVersions");
            migrationBuilder.DropTable(name: "Token");
            migrationBuilder.DropTable(name: "Installation");
        }
    }
}
