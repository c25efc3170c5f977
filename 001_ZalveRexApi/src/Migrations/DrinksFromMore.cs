/*
 * Entity Framework Core migration that adds a nullable MoreDrinksFrom text column of up to 120
 * characters to bar_qr_order_staff, and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::ZalveRex.Api.Data.DaltanoDbContext))]
    [Migration("20261116065717_DrinksFromMore")]
    public partial class DrinksFromMore : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "MoreDrinksFrom",
                table: "bar_qr_order_staff",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up and discards any values already stored in the column.
            migrationBuilder.DropColumn(
                name: "MoreDrinksFrom",
                table: "bar_qr_order_staff");
        }
    }
}
