#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZalveRex.Api.Data.DaltanoDbContext))]
    [Migration("20261015114228_BarModule")]
    public partial class BarModule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CategoryIds is a PostgreSQL array. The database does not check its elements against
            // categories, so deleting a category leaves its id behind here. numeric(5,2) holds at
            // most 999.99.
            migrationBuilder.CreateTable(
                name: "bar_happy_hours",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    Days = table.Column<int>(type: "integer", nullable: false),
                    StartTime = table.Column<TimeOnly>(type: "time without time zone", nullable: false),
                    EndTime = table.Column<TimeOnly>(type: "time without time zone", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    CategoryIds = table.Column<List<Guid>>(type: "uuid[]", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_happy_hours", x => x.Id);
                });

            // Created first in this migration because bookings, tabs and rooms all hold foreign
            // keys to it.
            migrationBuilder.CreateTable(
                name: "bar_tables",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Area = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_tables", x => x.Id);
                });

            // The database assigns Number as an identity-always column and rejects an insert that
            // supplies its own value. Restrict on TableId means a table that has any booking
            // cannot be deleted.
            migrationBuilder.CreateTable(
                name: "bar_room_bookings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    TableId = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Phone = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Guests = table.Column<int>(type: "integer", nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    StartsAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    EndsAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Deposit = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DepositMethod = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    DepositReference = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    DepositReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DepositReceivedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    DepositSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    TabId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CancelReason = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_room_bookings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_bar_room_bookings_bar_tables_TableId",
                        column: x => x.TableId,
                        principalTable: "bar_tables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // TableId is nullable, so a tab can be opened without a table. When set, Restrict
            // blocks deleting that table. Number is assigned by the database the same way as
            // booking numbers.
            migrationBuilder.CreateTable(
                name: "bar_tabs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    TableId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    OpenedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RoomStartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    BookingId = table.Column<Guid>(type: "uuid", nullable: true),
                    RoomChargedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RoomCharge = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_tabs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_bar_tabs_bar_tables_TableId",
                        column: x => x.TableId,
                        principalTable: "bar_tables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Keyed by CategoryId, so each category maps to exactly one station. The row goes with
            // its category by cascade.
            migrationBuilder.CreateTable(
                name: "bar_category_stations",
                columns: table => new
                {
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    Station = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_category_stations", x => x.CategoryId);
                    table.ForeignKey(
                        name: "FK_bar_category_stations_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keyed by TableId, so a table has at most one room definition. The cascade removes
            // only this row: bookings and tabs on the table still block deleting it. Restrict
            // keeps the charged product from being deleted while a room uses it.
            migrationBuilder.CreateTable(
                name: "bar_rooms",
                columns: table => new
                {
                    TableId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChargeMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    BlockHours = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    RoundUpMinutes = table.Column<int>(type: "integer", nullable: false),
                    MinimumSpend = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    BelowMinimum = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Notes = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_rooms", x => x.TableId);
                    table.ForeignKey(
                        name: "FK_bar_rooms_bar_tables_TableId",
                        column: x => x.TableId,
                        principalTable: "bar_tables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_bar_rooms_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Keyed by ProductId, so a product draws stock from at most one source. The check
            // rejects zero and negative ratios.
            migrationBuilder.CreateTable(
                name: "bar_stock_links",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnitsPerSource = table.Column<decimal>(type: "numeric(10,3)", precision: 10, scale: 3, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_stock_links", x => x.ProductId);
                    table.CheckConstraint("ck_bar_stock_links_units_positive", "\"UnitsPerSource\" > 0");
                    // Deleting the linked product drops its link by cascade, while the Restrict
                    // below blocks deleting a product that others draw from.
                    table.ForeignKey(
                        name: "FK_bar_stock_links_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_bar_stock_links_products_SourceProductId",
                        column: x => x.SourceProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after bar_tabs because of the TabId foreign key. SaleId has no foreign key
            // and is only indexed.
            migrationBuilder.CreateTable(
                name: "bar_tab_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TabId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    IsHappyHour = table.Column<bool>(type: "boolean", nullable: false),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Round = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    AddedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    AddedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    VoidReason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    VoidedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    VoidedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_tab_lines", x => x.Id);
                    // Zero and negative quantities are rejected here, so a line is never written
                    // to cancel another.
                    table.CheckConstraint("ck_bar_tab_lines_quantity_positive", "\"Quantity\" > 0");
                    // Restrict: a tab that has any line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_bar_tab_lines_bar_tabs_TabId",
                        column: x => x.TabId,
                        principalTable: "bar_tabs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_bar_tab_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.AddColumn<Guid>(
                name: "TabId",
                table: "stock_movements",
                type: "uuid",
                nullable: true);

            // Raising the scale from 3 to 6 keeps every existing value exactly. For example, 1 /
            // 12 is stored as 0.083333 instead of 0.083. With precision 18, the digits left of the
            // point drop from 15 to 12.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "stock_movements",
                type: "numeric(18,6)",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,3)",
                oldPrecision: 18,
                oldScale: 3);

            // Unique on top of the identity, so a value inserted by hand or after a sequence reset
            // cannot duplicate a booking number.
            migrationBuilder.CreateIndex(
                name: "IX_bar_room_bookings_Number",
                table: "bar_room_bookings",
                column: "Number",
                unique: true);

            // Serves one table's bookings in start order, e.g. to find bookings that overlap a
            // time slot.
            migrationBuilder.CreateIndex(
                name: "IX_bar_room_bookings_TableId_StartsAt",
                table: "bar_room_bookings",
                columns: new[] { "TableId", "StartsAt" });

            migrationBuilder.CreateIndex(
                name: "IX_bar_rooms_ProductId",
                table: "bar_rooms",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_stock_links_SourceProductId",
                table: "bar_stock_links",
                column: "SourceProductId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_tab_lines_ProductId",
                table: "bar_tab_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_tab_lines_SaleId",
                table: "bar_tab_lines",
                column: "SaleId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_tab_lines_TabId",
                table: "bar_tab_lines",
                column: "TabId");

            // Tab numbers are unique in the same way as booking numbers.
            migrationBuilder.CreateIndex(
                name: "IX_bar_tabs_Number",
                table: "bar_tabs",
                column: "Number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_bar_tabs_Status",
                table: "bar_tabs",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_bar_tabs_TableId",
                table: "bar_tabs",
                column: "TableId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_TabId",
                table: "stock_movements",
                column: "TabId");
        }

    }
}
