/*
 * Undoes the BarFloor schema change in Entity Framework Core. It drops three bar tables, removes
 * the TabId index on staff_handovers, and then drops the columns this migration added to users,
 * staff_handovers and business_settings.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    public partial class BarFloor : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables deletes all their rows, and rolling the migration forward
            // again won't restore them.
            migrationBuilder.DropTable(name: "bar_qr_order_staff");

            migrationBuilder.DropTable(name: "bar_staff_points");

            migrationBuilder.DropTable(name: "bar_serving_points");

            // The index goes before the TabId column below because many databases refuse to drop a
            // column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_staff_handovers_TabId",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "OwnMobileMoney",
                table: "users");

            migrationBuilder.DropColumn(
                name: "Label",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "Method",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "OwnNumber",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "Reference",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "SaleId",
                table: "staff_handovers");

            migrationBuilder.DropColumn(
                name: "TabId",
                table: "staff_handovers");

            // Dropping these settings columns discards the stored values for every business.
            migrationBuilder.DropColumn(
                name: "HandoverMinutes",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "WaiterOrderLimit",
                table: "business_settings");
        }
    }
}
