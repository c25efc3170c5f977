using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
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
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Children are dropped before their parents so no foreign key still points at a table
            // being removed: options before groups, order lines before orders, product-group links
            // before groups.
            migrationBuilder.DropTable(
                name: "bar_choice_options");

            migrationBuilder.DropTable(
                name: "bar_kitchen_order_lines");

            migrationBuilder.DropTable(
                name: "bar_product_choice_groups");

            migrationBuilder.DropTable(
                name: "bar_kitchen_orders");

            migrationBuilder.DropTable(
                name: "bar_choice_groups");

            // Dropping the Choices columns discards every choice recorded on sale and bar tab
            // lines; the data does not come back if the migration is reapplied.
            migrationBuilder.DropColumn(
                name: "Choices",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "Choices",
                table: "bar_tab_lines");
        }
    }
}
