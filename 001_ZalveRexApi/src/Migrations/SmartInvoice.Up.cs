using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261020165158_SmartInvoice")]
    public partial class SmartInvoice : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id has no identity annotation, so the row must be inserted with an explicit Id.
            migrationBuilder.CreateTable(
                name: "fiscal_settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Mode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Tpin = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    VsdcUrl = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    DeviceSerial = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    SdcId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    MrcNo = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    BranchId = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    InitializedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastStockNumber = table.Column<long>(type: "bigint", nullable: false),
                    CodesUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_settings", x => x.Id);
                    // With Id as primary key, this check allows at most one row in the table. Any
                    // insert with another Id fails.
                    table.CheckConstraint("ck_fiscal_settings_single_row", "\"Id\" = 1");
                });

            // Keyed by ShopId, so each shop maps to exactly one BranchId. BranchId is not unique,
            // so shops may share one. Neither this table nor fiscal_tax_codes has a foreign key,
            // so ShopId and TaxCategoryId are not checked.
            migrationBuilder.CreateTable(
                name: "fiscal_shop_branches",
                columns: table => new
                {
                    ShopId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_shop_branches", x => x.ShopId);
                });

            migrationBuilder.CreateTable(
                name: "fiscal_tax_codes",
                columns: table => new
                {
                    TaxCategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    ZraTaxCode = table.Column<string>(type: "character varying(5)", maxLength: 5, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_tax_codes", x => x.TaxCategoryId);
                });

            migrationBuilder.CreateTable(
                name: "fiscal_items",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ItemClassCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PackagingUnitCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    QuantityUnitCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    ZraItemCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    RegisteredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_items", x => x.ProductId);
                    // There is at most one fiscal item row per product, and it is deleted with the
                    // product.
                    table.ForeignKey(
                        name: "FK_fiscal_items_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Columns such as LastError are limited to 200 characters, and PostgreSQL rejects a
            // longer value rather than cutting it. Only ResponseJson, as text, has no limit.
            migrationBuilder.CreateTable(
                name: "fiscal_documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Mode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SignedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ReceiptNumber = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    InternalData = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Signature = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SdcId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    MrcNo = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    QrCode = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ResponseJson = table.Column<string>(type: "text", nullable: true),
                    StockNumber = table.Column<long>(type: "bigint", nullable: true),
                    StockSentAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    StockError = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_documents", x => x.Id);
                    // A sale with fiscal documents cannot be deleted.
                    table.ForeignKey(
                        name: "FK_fiscal_documents_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Not unique: a sale may have several documents.
            migrationBuilder.CreateIndex(
                name: "IX_fiscal_documents_SaleId",
                table: "fiscal_documents",
                column: "SaleId");

            // Status leads, so this serves queries on Status alone or on Status with a CreatedAt
            // range or order.
            migrationBuilder.CreateIndex(
                name: "IX_fiscal_documents_Status_CreatedAt",
                table: "fiscal_documents",
                columns: new[] { "Status", "CreatedAt" });
        }

    }
}
