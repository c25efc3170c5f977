/*
 * Defines an Entity Framework Core migration against the PostgreSQL schema of DaltanoDbContext,
 * identified by the timestamped name in its Migration attribute. Up replaces the
 * phone_sales_permits table with two new tables, sales_phone_users and sales_phones. It also
 * extends sales and business_settings with new columns and adds three unique indexes. Down undoes
 * these steps in roughly reverse order. It restores the dropped objects as empty structures, not
 * their former contents.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261022175832_SalesPhones")]
    public partial class SalesPhones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every row it holds; Down recreates it empty, so running
            // Down after Up does not bring those rows back.
            migrationBuilder.DropTable(
                name: "phone_sales_permits");

            // Stored OnPhone values are lost here; Down re-adds the column with false for every
            // existing session row.
            migrationBuilder.DropColumn(
                name: "OnPhone",
                table: "user_sessions");

            // A rename keeps the existing boolean values, which appear under the new name. Down
            // renames it back before re-adding OnPhone, so the pair round-trips without data loss.
            migrationBuilder.RenameColumn(
                name: "ViaPhone",
                table: "sales",
                newName: "PhoneFlagsChecked");

            // Existing sales rows get null here because no default is given.
            migrationBuilder.AddColumn<Guid>(
                name: "ClientSaleId",
                table: "sales",
                type: "uuid",
                nullable: true);

            // This column is limited to 1000 characters at both the database type and EF maxLength
            // level. Inserts longer than that are rejected by PostgreSQL rather than truncated.
            migrationBuilder.AddColumn<string>(
                name: "PhoneFlags",
                table: "sales",
                type: "character varying(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PhoneReceipt",
                table: "sales",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            // This column is not declared as a foreign key to sales_phones.Id, so the database
            // does not enforce that the referenced phone exists.
            migrationBuilder.AddColumn<Guid>(
                name: "SalesPhoneId",
                table: "sales",
                type: "uuid",
                nullable: true);

            // The column is non-nullable, so every existing business_settings row is filled with
            // the given default. For example, a database with three settings rows ends up with
            // PhoneSalesEnabled false in all three.
            migrationBuilder.AddColumn<bool>(
                name: "PhoneSalesEnabled",
                table: "business_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows receive 360 here, and 24, 300 and 1320 in the next three columns. New
            // rows inserted without a value get the same defaults from the database.
            migrationBuilder.AddColumn<int>(
                name: "PhoneSalesFrom",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 360);

            migrationBuilder.AddColumn<int>(
                name: "PhoneSalesPriceHours",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 24);

            migrationBuilder.AddColumn<int>(
                name: "PhoneSalesRadius",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 300);

            migrationBuilder.AddColumn<int>(
                name: "PhoneSalesTo",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 1320);

            // The table is created with no primary key, no foreign keys and no indexes. Duplicate
            // AccountId and BranchId pairs are therefore accepted by the database.
            migrationBuilder.CreateTable(
                name: "sales_phone_users",
                columns: table => new
                {
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    EarliestSignInTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                });

            // Each phone row stores a 60-character KeyHash and a base64 salt of up to 64
            // characters. BranchId and CreatedTime are nullable, while LastSyncTime must always be
            // set on insert.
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

            // PostgreSQL treats NULLs as distinct in a unique index by default. Many sales with no
            // ClientSaleId, including all pre-existing rows, can coexist, while two sales sharing
            // the same non-null id cannot.
            migrationBuilder.CreateIndex(
                name: "IX_sales_ClientSaleId",
                table: "sales",
                column: "ClientSaleId",
                unique: true);

            // Uniqueness on KeyHash makes the database reject a second phone with an identical
            // hash, independently of the Number check below.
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
            // The new tables are dropped first, discarding any phones and phone users registered
            // since Up.
            migrationBuilder.DropTable(
                name: "sales_phone_users");

            migrationBuilder.DropTable(
                name: "sales_phones");

            // The index is removed explicitly before its column, mirroring the order Up created
            // them in.
            migrationBuilder.DropIndex(
                name: "IX_sales_ClientSaleId",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "ClientSaleId",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "PhoneFlags",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "PhoneReceipt",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "SalesPhoneId",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "PhoneSalesEnabled",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "PhoneSalesFrom",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "PhoneSalesPriceHours",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "PhoneSalesRadius",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "PhoneSalesTo",
                table: "business_settings");

            migrationBuilder.RenameColumn(
                name: "PhoneFlagsChecked",
                table: "sales",
                newName: "ViaPhone");

            migrationBuilder.AddColumn<bool>(
                name: "OnPhone",
                table: "user_sessions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The recreated permits table uses integer BranchId and AccountId, unlike the uuid
            // columns in sales_phone_users. Data cannot simply be copied between the two shapes.
            migrationBuilder.CreateTable(
                name: "phone_sales_permits",
                columns: table => new
                {
                    BranchId = table.Column<int>(type: "integer", nullable: false),
                    AccountId = table.Column<int>(type: "integer", nullable: false),
                    EarliestSignInTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                });
        }
    }
}
