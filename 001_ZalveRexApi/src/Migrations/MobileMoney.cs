/*
 * An Entity Framework Core migration that adds mobile money settings to the business_settings
 * table and creates the mobile_money_requests table with three indexes. Up adds five columns: two
 * required boolean flags and three optional text fields. It then builds the new table and its
 * indexes. Down drops the table and then the five columns, so a rollback removes the schema and
 * deletes any data stored in it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    public partial class MobileMoney : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This flag and MobileMoneyTestMode are the only two required columns added to
            // business_settings; the text settings below may be null.
            migrationBuilder.AddColumn<bool>(
                name: "MobileMoneyEnabled",
                table: "business_settings",
                type: "boolean",
                nullable: false);

            // Provider, secret and email are nullable, so a settings row can leave them empty;
            // their lengths are capped at 30, 200 and 200 characters.
            migrationBuilder.AddColumn<string>(
                name: "MobileMoneyProvider",
                table: "business_settings",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MobileMoneySecret",
                table: "business_settings",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MobileMoneyEmail",
                table: "business_settings",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "MobileMoneyTestMode",
                table: "business_settings",
                type: "boolean",
                nullable: false);

            // Each row is one mobile money request. Reference, provider, phone, network, amount,
            // status and creation time are required, while the shop, user and sale ids and the two
            // later timestamps are optional. No foreign keys are declared for those ids. Amount is
            // numeric(18,2), so a value of 12.5 is stored as 12.50.
            migrationBuilder.CreateTable(
                name: "mobile_money_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Reference = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Provider = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Network = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    ProviderReference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Message = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_mobile_money_requests", x => x.Id);
                });

            // Phone is the leading column of this composite index, so it helps queries that filter
            // by phone and then by creation time; a filter on CreatedAt alone cannot use that
            // leading column.
            migrationBuilder.CreateIndex(
                name: "IX_mobile_money_requests_Phone_CreatedAt",
                table: "mobile_money_requests",
                columns: new[] { "Phone", "CreatedAt" });

            // Because this index is unique, inserting a second request with an existing Reference
            // is rejected by the database.
            migrationBuilder.CreateIndex(
                name: "IX_mobile_money_requests_Reference",
                table: "mobile_money_requests",
                column: "Reference",
                unique: true);

            // This SaleId index is not unique, so several requests can point to one sale, and rows
            // with a null SaleId are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_mobile_money_requests_SaleId",
                table: "mobile_money_requests",
                column: "SaleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is dropped first, which deletes its indexes and every stored request row.
            migrationBuilder.DropTable(
                name: "mobile_money_requests");

            // Each added column is dropped by name, which deletes whatever settings values it
            // held.
            migrationBuilder.DropColumn(
                name: "MobileMoneyEmail",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "MobileMoneyEnabled",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "MobileMoneyProvider",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "MobileMoneySecret",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "MobileMoneyTestMode",
                table: "business_settings");
        }
    }
}
