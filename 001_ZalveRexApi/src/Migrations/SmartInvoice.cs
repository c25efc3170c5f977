/*
 * Rolls back the SmartInvoice schema change: its Down step removes five fiscal tables when the
 * database is migrated back past this migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    public partial class SmartInvoice : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EF Core queues each DropTable and runs them in the order written, so a table
            // referenced by another's foreign key must be dropped after it.
            migrationBuilder.DropTable(
                name: "fiscal_documents");

            migrationBuilder.DropTable(
                name: "fiscal_items");

            migrationBuilder.DropTable(
                name: "fiscal_settings");

            migrationBuilder.DropTable(
                name: "fiscal_shop_branches");

            migrationBuilder.DropTable(
                name: "fiscal_tax_codes");
        }
    }
}
