using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261027184656_Pharmacy")]
    public partial class Pharmacy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ProductId is both key and foreign key, so a product has at most one details row, and
            // deleting the product deletes it.
            migrationBuilder.CreateTable(
                name: "pharmacy_details",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    GenericName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Strength = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Form = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PrescriptionOnly = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pharmacy_details", x => x.ProductId);
                    table.ForeignKey(
                        name: "FK_pharmacy_details_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ExpiryDate is required, so every batch must be given a date when it is stored.
            migrationBuilder.CreateTable(
                name: "product_batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchNumber = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ReceivedQuantity = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_batches", x => x.Id);
                    // Any update that would take a batch's remaining Quantity below zero fails the
                    // whole statement. ReceivedQuantity has no such check.
                    table.CheckConstraint("ck_product_batches_quantity", "\"Quantity\" >= 0");
                    // This Restrict outweighs the cascade on pharmacy_details: a product with any
                    // batch cannot be deleted at all. ShopId and PurchaseId get no foreign key, so
                    // they are not checked.
                    table.ForeignKey(
                        name: "FK_product_batches_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Both new columns are nullable, so existing purchase lines take null and need no
            // default.
            migrationBuilder.AddColumn<string>(
                name: "BatchNumber",
                table: "purchase_lines",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "ExpiryDate",
                table: "purchase_lines",
                type: "date",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "sale_prescriptions",
                columns: table => new
                {
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    PatientName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    PrescriberName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    Reference = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // SaleId is the key, so a sale holds at most one prescription, and deleting
                    // the sale deletes it.
                    table.PrimaryKey("PK_sale_prescriptions", x => x.SaleId);
                    table.ForeignKey(
                        name: "FK_sale_prescriptions_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_pharmacy_details_GenericName",
                table: "pharmacy_details",
                column: "GenericName");

            migrationBuilder.CreateIndex(
                name: "IX_product_batches_ExpiryDate",
                table: "product_batches",
                column: "ExpiryDate");

            // Serves finding a product's batches in one shop in expiry order. The index on
            // ExpiryDate alone covers searches across all products.
            migrationBuilder.CreateIndex(
                name: "IX_product_batches_ProductId_ShopId_ExpiryDate",
                table: "product_batches",
                columns: new[] { "ProductId", "ShopId", "ExpiryDate" });

            migrationBuilder.CreateIndex(
                name: "IX_product_batches_PurchaseId",
                table: "product_batches",
                column: "PurchaseId");
        }

    }
}
