/*
 * Adds a nullable QrCustomer column of up to 20 characters to bar_tabs, plus an index on it, and
 * removes both on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations;

[DbContext(typeof(DaltanoDbContext))]
[Migration("20261114171347_TabQrCustomer")]
public partial class TabQrCustomer : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing tab rows need no value when the column is added.
        migrationBuilder.AddColumn<string>(
            name: "QrCustomer",
            table: "bar_tabs",
            type: "character varying(20)",
            maxLength: 20,
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_bar_tabs_QrCustomer",
            table: "bar_tabs",
            column: "QrCustomer");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the index before its column, the reverse of the order in Up.
        migrationBuilder.DropIndex(
            name: "IX_bar_tabs_QrCustomer",
            table: "bar_tabs");

        migrationBuilder.DropColumn(
            name: "QrCustomer",
            table: "bar_tabs");
    }
}
