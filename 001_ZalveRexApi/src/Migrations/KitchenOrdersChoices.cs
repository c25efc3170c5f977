/*
 * Adds choice groups with their priced options, a table linking products to choice groups, and
 * kitchen orders with their lines to a PostgreSQL schema, and adds a nullable Choices text column
 * to bar_tab_lines and sale_lines. Up creates parent tables before the tables whose foreign keys
 * point at them, then adds columns and indexes. Down undoes the same changes, dropping child
 * tables before their parents so that no foreign key is left pointing at a missing table. Rolling
 * back discards every row in these tables and every value stored in the two Choices columns.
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
            // Created first because both bar_choice_options and bar_product_choice_groups declare
            // foreign keys to it; PickOne, Required, IsActive and SortOrder are plain non-null
            // columns with no database-side default or check.
            migrationBuilder.CreateTable(
                name: "bar_choice_groups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    PickOne = table.Column<bool>(type: "boolean", nullable: false),
                    Required = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_choice_groups", x => x.Id);
                });

            // Has no foreign keys of its own, so it can be created in any order relative to the
            // choice tables, but it must come before bar_kitchen_order_lines.
            migrationBuilder.CreateTable(
                name: "bar_kitchen_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    TabId = table.Column<Guid>(type: "uuid", nullable: true),
                    Round = table.Column<int>(type: "integer", nullable: true),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ReadyAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ServedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Title = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_kitchen_orders", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "bar_choice_options",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    ExtraPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_choice_options", x => x.Id);
                    // The column name is double-quoted because PostgreSQL folds unquoted
                    // identifiers to lower case and would not find the mixed-case ExtraPrice
                    // column; an extra of 0.00 passes, -0.50 is rejected.
                    table.CheckConstraint("ck_bar_choice_options_extra_not_negative", "\"ExtraPrice\" >= 0");
                    // Cascade means deleting a choice group also deletes all of its options.
                    table.ForeignKey(
                        name: "FK_bar_choice_options_bar_choice_groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "bar_choice_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "bar_kitchen_order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    Choices = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_kitchen_order_lines", x => x.Id);
                    // Deleting a kitchen order removes all of its lines with it.
                    table.ForeignKey(
                        name: "FK_bar_kitchen_order_lines_bar_kitchen_orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "bar_kitchen_orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A join table between products and choice groups with no columns beyond the two keys.
            migrationBuilder.CreateTable(
                name: "bar_product_choice_groups",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a given product be linked to a given group only once;
                    // inserting the same pair again fails.
                    table.PrimaryKey("PK_bar_product_choice_groups", x => new { x.ProductId, x.GroupId });
                    table.ForeignKey(
                        name: "FK_bar_product_choice_groups_bar_choice_groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "bar_choice_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Requires a products table with an Id key to exist already when this runs;
                    // deleting a product or a group removes its links through the two cascades.
                    table.ForeignKey(
                        name: "FK_bar_product_choice_groups_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Nullable, so existing rows simply get null and no default value is needed; the
            // 300-character limit matches the Choices column on bar_kitchen_order_lines.
            migrationBuilder.AddColumn<string>(
                name: "Choices",
                table: "bar_tab_lines",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Choices",
                table: "sale_lines",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            // PostgreSQL does not index foreign key columns by itself, so this and the other
            // GroupId and OrderId indexes support joins and the cascading deletes.
            migrationBuilder.CreateIndex(
                name: "IX_bar_choice_options_GroupId",
                table: "bar_choice_options",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_kitchen_order_lines_OrderId",
                table: "bar_kitchen_order_lines",
                column: "OrderId");

            // Unique on top of the identity column, so a Number supplied with OVERRIDING SYSTEM
            // VALUE that repeats an existing one is still rejected.
            migrationBuilder.CreateIndex(
                name: "IX_bar_kitchen_orders_Number",
                table: "bar_kitchen_orders",
                column: "Number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_bar_kitchen_orders_SaleId",
                table: "bar_kitchen_orders",
                column: "SaleId");

            // Status comes first, so the index serves queries that filter on one status and order
            // or range by CreatedAt; a query on CreatedAt alone gets little use from it.
            migrationBuilder.CreateIndex(
                name: "IX_bar_kitchen_orders_Status_CreatedAt",
                table: "bar_kitchen_orders",
                columns: new[] { "Status", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_bar_kitchen_orders_TabId",
                table: "bar_kitchen_orders",
                column: "TabId");

            // The composite primary key begins with ProductId, so lookups by GroupId alone need
            // this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_bar_product_choice_groups_GroupId",
                table: "bar_product_choice_groups",
                column: "GroupId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Option, order-line and link tables go first because each holds a foreign key to a
            // table dropped below.
            migrationBuilder.DropTable(
                name: "bar_choice_options");

            migrationBuilder.DropTable(
                name: "bar_kitchen_order_lines");

            migrationBuilder.DropTable(
                name: "bar_product_choice_groups");

            // Safe to drop only now that bar_kitchen_order_lines, which referenced it, is gone.
            migrationBuilder.DropTable(
                name: "bar_kitchen_orders");

            migrationBuilder.DropTable(
                name: "bar_choice_groups");

            // Dropping these columns deletes any choice text already stored on sale and tab lines.
            migrationBuilder.DropColumn(
                name: "Choices",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "Choices",
                table: "bar_tab_lines");
        }
    }
}
