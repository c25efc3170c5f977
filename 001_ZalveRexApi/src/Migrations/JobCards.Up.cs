using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261022115450_JobCards")]
    public partial class JobCards : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Vehicles are keyed by plate, not by customer. The unique index on Plate further down
            // allows each plate once in the whole table, whoever owns it.
            migrationBuilder.CreateTable(
                name: "customer_vehicles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Plate = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PlateText = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Make = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Model = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Year = table.Column<int>(type: "integer", nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_vehicles", x => x.Id);
                    // Deleting a customer leaves the vehicle in place with CustomerId set to null.
                    // In job_cards the same delete is refused instead.
                    table.ForeignKey(
                        name: "FK_customer_vehicles_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A card carries its own customer and vehicle text and has no key to
            // customer_vehicles. Later edits to a vehicle row leave existing cards as they were.
            migrationBuilder.CreateTable(
                name: "job_cards",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerPhone = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Plate = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    VehicleMake = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    VehicleModel = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    VehicleYear = table.Column<int>(type: "integer", nullable: true),
                    Mileage = table.Column<int>(type: "integer", nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Deposit = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DepositMethod = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    DepositReference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DepositReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DepositReceivedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    DepositSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_cards", x => x.Id);
                    // A customer, sale or shop that any card points to cannot be deleted while
                    // that card exists. DepositSaleId, DepositReceivedByUserId and UserId get no
                    // foreign key, so the database does not check them.
                    table.ForeignKey(
                        name: "FK_job_cards_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_job_cards_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_job_cards_shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after job_cards because its foreign key needs the principal table in place.
            // Quantity keeps three decimals and the money columns keep two. PostgreSQL rounds a
            // stored LineTotal to two places, so 0.333 × 10.00 = 3.330 is kept as 3.33. No
            // constraint ties LineTotal to Quantity × UnitPrice.
            migrationBuilder.CreateTable(
                name: "job_card_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JobCardId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Description = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Mechanic = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_card_lines", x => x.Id);
                    // Deleting a card deletes its lines with it. A product used on any line cannot
                    // be deleted.
                    table.ForeignKey(
                        name: "FK_job_card_lines_job_cards_JobCardId",
                        column: x => x.JobCardId,
                        principalTable: "job_cards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_job_card_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_customer_vehicles_CustomerId",
                table: "customer_vehicles",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_customer_vehicles_Plate",
                table: "customer_vehicles",
                column: "Plate",
                unique: true);

            // PostgreSQL does not index foreign key columns by itself. This one serves loading a
            // card's lines and finding them when a card is deleted with cascade.
            migrationBuilder.CreateIndex(
                name: "IX_job_card_lines_JobCardId",
                table: "job_card_lines",
                column: "JobCardId");

            migrationBuilder.CreateIndex(
                name: "IX_job_card_lines_ProductId",
                table: "job_card_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_job_cards_CustomerId",
                table: "job_cards",
                column: "CustomerId");

            // Number is GENERATED ALWAYS AS IDENTITY, so PostgreSQL rejects inserts that supply
            // it. Values can skip after rolled-back inserts, so a gap does not mean a missing
            // card.
            migrationBuilder.CreateIndex(
                name: "IX_job_cards_Number",
                table: "job_cards",
                column: "Number",
                unique: true);

            // Not unique: one plate can appear on many cards, and cards without a plate are
            // allowed.
            migrationBuilder.CreateIndex(
                name: "IX_job_cards_Plate",
                table: "job_cards",
                column: "Plate");

            migrationBuilder.CreateIndex(
                name: "IX_job_cards_SaleId",
                table: "job_cards",
                column: "SaleId");

            // ShopId leads, so this serves queries on ShopId alone or on ShopId with Status, but
            // not on Status alone.
            migrationBuilder.CreateIndex(
                name: "IX_job_cards_ShopId_Status",
                table: "job_cards",
                columns: new[] { "ShopId", "Status" });
        }

    }
}
