using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261020191055_Returns")]
    public partial class Returns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "CashiersMayReturn",
                table: "business_settings",
                type: "boolean",
                nullable: false);

            migrationBuilder.AddColumn<int>(
                name: "ReturnDays",
                table: "business_settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ReturnedTotal",
                table: "sales",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false);

            // sale_returns must exist before the ReturnId foreign keys below can point to it.
            // Number is GENERATED ALWAYS AS IDENTITY and unique, so PostgreSQL rejects inserts
            // that supply it.
            migrationBuilder.CreateTable(
                name: "sale_returns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ReasonCode = table.Column<string>(type: "character varying(5)", maxLength: 5, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    OffAccount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_returns", x => x.Id);
                    // A sale with any return cannot be deleted.
                    table.ForeignKey(
                        name: "FK_sale_returns_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ReturnId is nullable, so existing fiscal documents and payments stay valid with
            // null.
            migrationBuilder.AddColumn<Guid>(
                name: "ReturnId",
                table: "fiscal_documents",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddForeignKey(
                name: "FK_fiscal_documents_sale_returns_ReturnId",
                table: "fiscal_documents",
                column: "ReturnId",
                principalTable: "sale_returns",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddColumn<Guid>(
                name: "ReturnId",
                table: "sale_payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddForeignKey(
                name: "FK_sale_payments_sale_returns_ReturnId",
                table: "sale_payments",
                column: "ReturnId",
                principalTable: "sale_returns",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // ReturnId must already exist on sale_payments at this point, because the new check
            // reads it.
            migrationBuilder.DropCheckConstraint(
                name: "ck_sale_payments_amount_positive",
                table: "sale_payments");

            // Positive amounts are always allowed, negative ones only when tied to a return, and
            // zero never. For example, -25.00 with ReturnId null is rejected. Adding the check
            // tests every existing row, and the migration fails if any row breaks it.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sale_payments_amount_sign",
                table: "sale_payments",
                sql: "\"Amount\" > 0 OR (\"Amount\" < 0 AND \"ReturnId\" IS NOT NULL)");

            // Quantity keeps three decimals and money keeps two. TaxRate as numeric(5,2) holds at
            // most 999.99.
            migrationBuilder.CreateTable(
                name: "sale_return_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ReturnId = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IsService = table.Column<bool>(type: "boolean", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", precision: 18, scale: 3, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    TaxRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Restock = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_return_lines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_sale_return_lines_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_return_lines_sale_lines_SaleLineId",
                        column: x => x.SaleLineId,
                        principalTable: "sale_lines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict, not cascade: a return cannot be deleted while it has lines. A sale
                    // line or product named by a return line cannot be deleted either.
                    table.ForeignKey(
                        name: "FK_sale_return_lines_sale_returns_ReturnId",
                        column: x => x.ReturnId,
                        principalTable: "sale_returns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PostgreSQL does not index foreign key columns by itself. These indexes serve joins
            // on them and the lookups Restrict makes when a principal row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_fiscal_documents_ReturnId",
                table: "fiscal_documents",
                column: "ReturnId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_ReturnId",
                table: "sale_payments",
                column: "ReturnId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_return_lines_ProductId",
                table: "sale_return_lines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_return_lines_ReturnId",
                table: "sale_return_lines",
                column: "ReturnId");

            migrationBuilder.CreateIndex(
                name: "IX_sale_return_lines_SaleLineId",
                table: "sale_return_lines",
                column: "SaleLineId");

            // Serves range queries and ordering on CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_sale_returns_CreatedAt",
                table: "sale_returns",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_sale_returns_Number",
                table: "sale_returns",
                column: "Number",
                unique: true);

            // Not unique: one sale can have several returns.
            migrationBuilder.CreateIndex(
                name: "IX_sale_returns_SaleId",
                table: "sale_returns",
                column: "SaleId");
        }

    }
}
