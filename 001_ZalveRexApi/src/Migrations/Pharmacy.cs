/*
 * Rolls back this migration's schema changes by dropping three tables and removing two columns
 * from purchase_lines; Entity Framework Core runs Down when the database is migrated to an earlier
 * point.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZalveRex.Api.Migrations
{
    public partial class Pharmacy : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "pharmacy_details");

            migrationBuilder.DropTable(
                name: "product_batches");

            migrationBuilder.DropTable(
                name: "sale_prescriptions");

            // Dropping these columns permanently discards any batch numbers and expiry dates
            // stored on purchase lines.
            migrationBuilder.DropColumn(
                name: "BatchNumber",
                table: "purchase_lines");

            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                table: "purchase_lines");
        }
    }
}
