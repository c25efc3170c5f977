/*
 * Reverses the bar module schema change on PostgreSQL by removing the six bar tables, detaching
 * stock movements from tabs and returning quantities to three decimal places.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1510

namespace ZalveRex.Api.Migrations
{
    public partial class BarModule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "bar_category_stations");

            migrationBuilder.DropTable(
                name: "bar_happy_hours");

            migrationBuilder.DropTable(
                name: "bar_stock_links");

            migrationBuilder.DropTable(
                name: "bar_tab_lines");

            migrationBuilder.DropTable(
                name: "bar_tabs");

            migrationBuilder.DropTable(
                name: "bar_tables");

            // The index on TabId is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_stock_movements_TabId",
                table: "stock_movements");

            migrationBuilder.DropColumn(
                name: "TabId",
                table: "stock_movements");

            // Narrowing the scale from 6 to 3 makes PostgreSQL round stored quantities, so
            // 1.234567 becomes 1.235 and any finer precision recorded since is lost.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "stock_movements",
                type: "numeric(18,3)",
                precision: 18,
                scale: 3,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,6)",
                oldPrecision: 18,
                oldScale: 6);
        }
    }
}
