/*
 * Adds three nullable columns to bar_tabs recording when a tab was left unpaid, the acting user id
 * and a note, plus an index on the timestamp; Down reverses this.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261114172004_TabLeftUnpaid")]
    public partial class TabLeftUnpaid : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LeftUnpaidAt",
                table: "bar_tabs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LeftUnpaidByUserId",
                table: "bar_tabs",
                type: "uuid",
                nullable: true);

            // A varchar(300) column, so PostgreSQL rejects longer notes when they are written.
            migrationBuilder.AddColumn<string>(
                name: "LeftUnpaidNote",
                table: "bar_tabs",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            // A non-unique index, so filtering or sorting by LeftUnpaidAt need not scan the whole
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_bar_tabs_LeftUnpaidAt",
                table: "bar_tabs",
                column: "LeftUnpaidAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because dropping LeftUnpaidAt also removes its index in
            // PostgreSQL, and a later DropIndex would then fail.
            migrationBuilder.DropIndex(
                name: "IX_bar_tabs_LeftUnpaidAt",
                table: "bar_tabs");

            migrationBuilder.DropColumn(
                name: "LeftUnpaidAt",
                table: "bar_tabs");

            migrationBuilder.DropColumn(
                name: "LeftUnpaidByUserId",
                table: "bar_tabs");

            migrationBuilder.DropColumn(
                name: "LeftUnpaidNote",
                table: "bar_tabs");
        }
    }
}
