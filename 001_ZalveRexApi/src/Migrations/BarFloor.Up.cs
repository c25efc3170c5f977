using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261115111813_BarFloor")]
    public partial class BarFloor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per QR order, keyed by the order id alone. The database links it to no
            // order, tab, user or serving point, so none of those ids is checked against another
            // table.
            migrationBuilder.CreateTable(
                name: "bar_qr_order_staff",
                columns: table => new
                {
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<int>(type: "integer", nullable: false),
                    TabId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServingPointId = table.Column<Guid>(type: "uuid", nullable: true),
                    BartenderUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WaiterUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    GivenByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TakenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DrinksByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    DrinksPointId = table.Column<Guid>(type: "uuid", nullable: true),
                    DrinksAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    FoodByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    FoodAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DoneAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_qr_order_staff", x => x.OrderId);
                });

            // Created before bar_staff_points, whose foreign key points at this table.
            migrationBuilder.CreateTable(
                name: "bar_serving_points",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_serving_points", x => x.Id);
                });

            // The default fills the existing settings row with 3 and stays on the column for later
            // inserts that leave the value out.
            migrationBuilder.AddColumn<int>(
                name: "WaiterOrderLimit",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 3);

            // The same applies here: existing rows get 5, and so do later inserts that omit the
            // column.
            migrationBuilder.AddColumn<int>(
                name: "HandoverMinutes",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 5);

            // Handovers recorded before this column existed read as "Cash" through the default, so
            // the column can be non-null from the start.
            migrationBuilder.AddColumn<string>(
                name: "Method",
                table: "staff_handovers",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "Cash");

            migrationBuilder.AddColumn<bool>(
                name: "OwnNumber",
                table: "staff_handovers",
                type: "boolean",
                nullable: false);

            migrationBuilder.AddColumn<string>(
                name: "Reference",
                table: "staff_handovers",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "TabId",
                table: "staff_handovers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SaleId",
                table: "staff_handovers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Label",
                table: "staff_handovers",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            // Keyed by user alone, so a user is tied to at most one serving point at a time.
            // Deleting a serving point removes its assignments by cascade instead of being
            // blocked.
            migrationBuilder.CreateTable(
                name: "bar_staff_points",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ServingPointId = table.Column<Guid>(type: "uuid", nullable: false),
                    Since = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bar_staff_points", x => x.UserId);
                    table.ForeignKey(
                        name: "FK_bar_staff_points_bar_serving_points_ServingPointId",
                        column: x => x.ServingPointId,
                        principalTable: "bar_serving_points",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.AddColumn<bool>(
                name: "OwnMobileMoney",
                table: "users",
                type: "boolean",
                nullable: false);

            migrationBuilder.CreateIndex(
                name: "IX_bar_qr_order_staff_TabId",
                table: "bar_qr_order_staff",
                column: "TabId");

            migrationBuilder.CreateIndex(
                name: "IX_bar_qr_order_staff_TakenAt",
                table: "bar_qr_order_staff",
                column: "TakenAt");

            // Serves a waiter's orders filtered on DoneAt, e.g. those still open with DoneAt null,
            // without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_bar_qr_order_staff_WaiterUserId_DoneAt",
                table: "bar_qr_order_staff",
                columns: new[] { "WaiterUserId", "DoneAt" });

            migrationBuilder.CreateIndex(
                name: "IX_bar_staff_points_ServingPointId",
                table: "bar_staff_points",
                column: "ServingPointId");

            migrationBuilder.CreateIndex(
                name: "IX_staff_handovers_TabId",
                table: "staff_handovers",
                column: "TabId");
        }
    }
}
