/*
 * Creates the worker's initial SQLite schema: a table of provisioning configurations and a table
 * of accounts to be provisioned, each of which may point at one configuration. Up creates the
 * referenced table first, then the referencing table with its foreign key, then an index on that
 * key. Down drops the tables in reverse order, so no foreign key is left pointing at a missing
 * table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoLin.Client.Worker.Service.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Owned settings are flattened into prefixed columns (OuSettings_,
            // ConnectionSettings_). SQLite has no Guid, bool or date types, so these are stored as
            // TEXT or INTEGER. AccountGroupIds and RankSecurityGroupMappings are single TEXT
            // columns, so whatever they hold is kept as one string. Only
            // OuSettings_DisableDeprovisionedUsers has a database default: a row inserted without
            // it gets true, stored as 1.
            migrationBuilder.CreateTable(
                name: "AdProvisioningConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AccountGroupIds = table.Column<string>(type: "TEXT", nullable: false),
                    OuSettings_OuPath = table.Column<string>(type: "TEXT", nullable: false),
                    OuSettings_MoveToInactiveOuEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OuSettings_InactiveOuPath = table.Column<string>(type: "TEXT", nullable: true),
                    OuSettings_DeleteFromInactiveOuEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OuSettings_InactiveOuPathRetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    OuSettings_DisableDeprovisionedUsers = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ConnectionSettings_Host = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Domain = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Username = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Password = table.Column<string>(type: "TEXT", nullable: false),
                    RankSecurityGroupMappings = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key is not generated by the database, so each insert has to carry
                    // its own Id.
                    table.PrimaryKey("PK_AdProvisioningConfigurations", x => x.Id);
                });

            // ConfigurationId is nullable, so an account row can exist without any configuration.
            migrationBuilder.CreateTable(
                name: "AccountToBeProvisionedEntities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CsId = table.Column<long>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    ProvisioningPassword = table.Column<string>(type: "TEXT", nullable: false),
                    Rank = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    HasHire = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStationary = table.Column<bool>(type: "INTEGER", nullable: false),
                    GroupIds = table.Column<string>(type: "TEXT", nullable: false),
                    AssignedSecurityGroups = table.Column<string>(type: "TEXT", nullable: false),
                    UserFields = table.Column<string>(type: "TEXT", nullable: false),
                    MovedToInactiveDirectoryEntryAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DeprovisionedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ConfigurationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountToBeProvisionedEntities", x => x.Id);
                    // With SetNull, deleting a configuration keeps its accounts and clears their
                    // ConfigurationId. This is why that column is nullable.
                    table.ForeignKey(
                        name: "FK_AccountToBeProvisionedEntities_AdProvisioningConfigurations_ConfigurationId",
                        column: x => x.ConfigurationId,
                        principalTable: "AdProvisioningConfigurations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // The index is not unique, so many accounts can share one configuration. It serves
            // lookups by configuration and the SetNull update when a configuration is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AccountToBeProvisionedEntities_ConfigurationId",
                table: "AccountToBeProvisionedEntities",
                column: "ConfigurationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AccountToBeProvisionedEntities");

            migrationBuilder.DropTable(
                name: "AdProvisioningConfigurations");
        }
    }
}
