/*
 * Undoes the sale-returns schema: it removes the foreign keys, tables, indexes and columns that
 * tie payments, fiscal documents, sales and settings to returns, then restores the rule that
 * payment amounts must be positive.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    public partial class Returns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys into sale_returns are dropped first, because that table cannot be
            // dropped while they still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_fiscal_documents_sale_returns_ReturnId",
                table: "fiscal_documents");

            migrationBuilder.DropForeignKey(
                name: "FK_sale_payments_sale_returns_ReturnId",
                table: "sale_payments");

            migrationBuilder.DropTable(
                name: "sale_return_lines");

            migrationBuilder.DropTable(
                name: "sale_returns");

            // Each ReturnId index is removed before the ReturnId column it covers is dropped.
            migrationBuilder.DropIndex(
                name: "IX_sale_payments_ReturnId",
                table: "sale_payments");

            migrationBuilder.DropCheckConstraint(
                name: "ck_sale_payments_amount_sign",
                table: "sale_payments");

            migrationBuilder.DropIndex(
                name: "IX_fiscal_documents_ReturnId",
                table: "fiscal_documents");

            migrationBuilder.DropColumn(
                name: "ReturnedTotal",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "ReturnId",
                table: "sale_payments");

            migrationBuilder.DropColumn(
                name: "ReturnId",
                table: "fiscal_documents");

            migrationBuilder.DropColumn(
                name: "CashiersMayReturn",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "ReturnDays",
                table: "business_settings");

            // Every remaining sale_payments row must satisfy this check, so a row with Amount -5
            // or 0 makes the rollback fail here.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sale_payments_amount_positive",
                table: "sale_payments",
                sql: "\"Amount\" > 0");
        }
    }
}
