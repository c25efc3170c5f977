using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <summary>
    /// SalesPhones created sales_phones and sales_phone_users in another shape than the phones
    /// that PhoneSales keeps; this builds them as the model has them.
    /// </summary>
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261118000000_SalesPhonesModel")]
    public partial class SalesPhonesModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping and recreating loses every row in both tables; nothing is copied into the
            // new shape.
            migrationBuilder.DropTable(
                name: "sales_phone_users");

            migrationBuilder.DropTable(
                name: "sales_phones");

            migrationBuilder.CreateTable(
                name: "sales_phone_users",
                columns: table => new
                {
                    PhoneId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastSignInAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // One row per user per phone, and repeating a pair is rejected. There is no
                    // foreign key to sales_phones, so PhoneId is not checked against existing
                    // phones.
                    table.PrimaryKey("PK_sales_phone_users", x => new { x.PhoneId, x.UserId });
                });

            migrationBuilder.CreateTable(
                name: "sales_phones",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    DeviceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    KeyHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Latitude = table.Column<double>(type: "double precision", nullable: false),
                    Longitude = table.Column<double>(type: "double precision", nullable: false),
                    ShopId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    PairedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key. ShopId has no foreign key, so it is not checked against
                    // shops.
                    table.PrimaryKey("PK_sales_phones", x => x.Id);
                });

            // Not unique and nullable: several phones may share a DeviceId or have none.
            migrationBuilder.CreateIndex(
                name: "IX_sales_phones_DeviceId",
                table: "sales_phones",
                column: "DeviceId");

            // KeyHash allows 64 characters here, against 60 in the shape that Down restores.
            migrationBuilder.CreateIndex(
                name: "IX_sales_phones_KeyHash",
                table: "sales_phones",
                column: "KeyHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_phones_Number",
                table: "sales_phones",
                column: "Number",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down rebuilds the old columns but not the rows. Everything written in the new shape
            // is lost here.
            migrationBuilder.DropTable(
                name: "sales_phone_users");

            migrationBuilder.DropTable(
                name: "sales_phones");

            migrationBuilder.CreateTable(
                name: "sales_phone_users",
                columns: table => new
                {
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    EarliestSignInTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                });

            // The only key or constraint here is the primary key on Id; sales.SalesPhoneId and
            // BranchId get no foreign key, so the database does not check that they point to
            // existing rows.
            migrationBuilder.CreateTable(
                name: "sales_phones",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<int>(type: "integer", nullable: false),
                    KeyHash = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    SaltBase64 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    WorkLat = table.Column<double>(type: "double precision", nullable: false),
                    WorkLon = table.Column<double>(type: "double precision", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ChargeNetToAccounts = table.Column<bool>(type: "boolean", nullable: false),
                    LastSyncTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_phones", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_sales_ClientSaleId",
                table: "sales",
                column: "ClientSaleId",
                unique: true);

            // Each phone's key hash must be unique, so no two phones can share one key.
            migrationBuilder.CreateIndex(
                name: "IX_sales_phones_KeyHash",
                table: "sales_phones",
                column: "KeyHash",
                unique: true);

            // Each phone number may be used once across all branches, not once per branch.
            migrationBuilder.CreateIndex(
                name: "IX_sales_phones_Number",
                table: "sales_phones",
                column: "Number",
                unique: true);
        }
    }
}
