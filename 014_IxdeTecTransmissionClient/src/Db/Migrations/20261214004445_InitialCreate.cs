/*
 * Creates the transmission client's initial SQLite schema: five tables for the authentication
 * token, files to download, files to upload, ICM activity entries and ship information, plus an
 * index on activity type. No table has a foreign key, so creation order does not matter. Down
 * removes each table that Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxdeTec.Transmission.Client.Db.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Four of the five tables share a Guid Id stored as TEXT and CreatedAt, LastUpdatedAt
            // and nullable DeletedAt columns. SQLite has no Guid or date type, so these values are
            // kept as TEXT; only IcmActivity has a different shape.
            migrationBuilder.CreateTable(
                name: "AuthenticationData",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Token = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthenticationData", x => x.Id);
                });

            // FileStorageId is an unsigned 64-bit value held in SQLite's signed INTEGER column.
            // Type and RecipientIds are nullable TEXT, and only Id is a key in this table.
            migrationBuilder.CreateTable(
                name: "FileToDownload",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileStorageId = table.Column<ulong>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientIds = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileToDownload", x => x.Id);
                });

            // UploadStatus and FileType are stored as plain integers, so existing rows keep their
            // meaning only while the values mapped to those numbers stay the same. ShipApiFileId
            // is nullable, so a row can exist before it has one.
            migrationBuilder.CreateTable(
                name: "FileToUpload",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShipApiFileId = table.Column<long>(type: "INTEGER", nullable: true),
                    AbsolutePath = table.Column<string>(type: "TEXT", nullable: false),
                    UploadId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UploadStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    FileType = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileToUpload", x => x.Id);
                });

            // IcmActivity alone uses a long key. SQLite assigns it with AUTOINCREMENT, so ids only
            // grow and are not reused after deletes. Its Time column is a DateTime, not a
            // DateTimeOffset, so no offset is stored, and it has none of the audit timestamp
            // columns.
            migrationBuilder.CreateTable(
                name: "IcmActivity",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Basic = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsProblem = table.Column<bool>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    Detail = table.Column<string>(type: "TEXT", nullable: true),
                    User = table.Column<string>(type: "TEXT", nullable: true),
                    Mails = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IcmActivity", x => x.Id);
                });

            // DataDir is required, so a ship information row cannot be saved without a data
            // directory.
            migrationBuilder.CreateTable(
                name: "ShipInfo",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DataDir = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShipInfo", x => x.Id);
                });

            // The index on Type is not unique; it serves reads of activity entries filtered by
            // type.
            migrationBuilder.CreateIndex(
                name: "IX_IcmActivity_Type",
                table: "IcmActivity",
                column: "Type");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AuthenticationData");

            migrationBuilder.DropTable(
                name: "FileToDownload");

            migrationBuilder.DropTable(
                name: "FileToUpload");

            migrationBuilder.DropTable(
                name: "IcmActivity");

            migrationBuilder.DropTable(
                name: "ShipInfo");
        }
    }
}
