/*
 * Adds the nullable text column ChoiceSelectionsJson to pos9_kitchen_orders in Up, and drops it in
 * Down, so a rollback loses any values stored there.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261106120948_KitchenOrdersChoices")]
    public partial class KitchenOrdersChoices : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "ChoiceSelectionsJson",
                table: "pos9_kitchen_orders",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by removing the column together with its data.
            migrationBuilder.DropColumn(
                name: "ChoiceSelectionsJson",
                table: "pos9_kitchen_orders");
        }
    }
}
