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
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the mobile money schema step, so applying this leaves no table or settings
            // columns for the feature. Every stored payment request and each shop's provider,
            // e-mail, secret, enabled and test mode values are permanently lost.
            migrationBuilder.DropTable(
                name: "mobile_money_requests");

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
