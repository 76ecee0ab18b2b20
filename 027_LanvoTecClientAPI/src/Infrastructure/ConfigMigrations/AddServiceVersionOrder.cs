/*
 * Applying this migration adds two non-null boolean flag columns to existing tables and creates a
 * ServiceVersionOrders table plus an Updates table whose rows may reference an order. Reverting it
 * removes the same objects in reverse. In Up, ServiceVersionOrders is created before Updates
 * because Updates declares a foreign key into it.
 */
#pragma warning disable 1591

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    public partial class AddServiceVersionOrder : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {

            // Existing rows get false, because the column is non-null and needs a value for every
            // row already in the table.
            migrationBuilder.AddColumn<bool>(
                name: "Reported",
                table: "ServiceVersions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "RuntimeReported",
                table: "Installation",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateTable(
                name: "ServiceVersionOrders",
                columns: table => new
                {
                    ServiceVersionOrderId = table.Column<global::System.Guid>(nullable: false),
                    Finished = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key carries no autoincrement annotation, unlike Updates.Id, so the
                    // database itself does not generate these keys.
                    table.PrimaryKey("PK_ServiceVersionOrders", x => x.ServiceVersionOrderId);
                });

            migrationBuilder.CreateTable(
                name: "Updates",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Version = table.Column<string>(nullable: true),
                    SetUpLink = table.Column<string>(nullable: true),
                    Type = table.Column<string>(nullable: true),
                    ServiceName = table.Column<string>(nullable: true),
                    Error = table.Column<string>(nullable: true),
                    Finished = table.Column<bool>(nullable: false),
                    InstallerPath = table.Column<string>(nullable: true),
                    ServiceVersionOrderId = table.Column<global::System.Guid?>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Updates", x => x.Id);
                    // The foreign key column is nullable, so an update may belong to no order.
                    // Restrict rejects deleting an order while updates still point at it.
                    table.ForeignKey(
                        name: "FK_Updates_ServiceVersionOrders_ServiceVersionOrderId",
                        column: x => x.ServiceVersionOrderId,
                        principalTable: "ServiceVersionOrders",
                        principalColumn: "ServiceVersionOrderId",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                });

            // Indexes the foreign key column, which matches the HasIndex entry in the target
            // model, so an order's updates can be found without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Updates_ServiceVersionOrderId",
                table: "Updates",
                column: "ServiceVersionOrderId");
        }

        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Updates is dropped first, because its foreign key to ServiceVersionOrders would
            // otherwise block dropping that table.
            migrationBuilder.DropTable(
                name: "Updates");

            migrationBuilder.DropTable(
                name: "ServiceVersionOrders");

            // Dropping these columns discards any flag values stored in them, so reapplying Up
            // resets every row to false.
            migrationBuilder.DropColumn(
                name: "Reported",
                table: "ServiceVersions");

            migrationBuilder.DropColumn(
                name: "RuntimeReported",
                table: "Installation");
        }
    }
}
#pragma warning restore 1591
