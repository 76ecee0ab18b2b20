/*
 * Adds the RotatingKeys table, one row per key pair, linked to an installation through
 * InstallationIdentity, and drops it again on Down. The keys are held as text, and SQLite stores
 * the two flags as INTEGER and the creation time as TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    /// <summary>
    /// The rotating ML-KEM key pairs that KeyRotationService keeps (current and previous).
    /// </summary>
    [DbContext(typeof(ConfigContext))]
    [Migration("20230601000000_AddRotatingKeys")]
    public class AddRotatingKeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "RotatingKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InstallationIdentity = table.Column<string>(type: "TEXT", nullable: true),
                    PrivateKey = table.Column<string>(type: "TEXT", nullable: true),
                    PublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    PublicKeySentToServer = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPreviousRotatingKey = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is a Guid stored as TEXT and has no autoincrement annotation, unlike the
                    // key of Initial's Token table.
                    table.PrimaryKey("PK_RotatingKeys", x => x.Id);
                    // No onDelete is given, so the migration builder's default referential action
                    // applies. InstallationIdentity is nullable, so a key pair can be tied to no
                    // installation.
                    table.ForeignKey(
                        name: "FK_RotatingKeys_Installation_InstallationIdentity",
                        column: x => x.InstallationIdentity,
                        principalTable: "Installation",
                        principalColumn: "Identity");
                });

            migrationBuilder.CreateIndex(
                name: "IX_RotatingKeys_InstallationIdentity",
                table: "RotatingKeys",
                column: "InstallationIdentity");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "RotatingKeys");
        }
    }
}
