/*
 * Adds two nullable columns to business_settings: one holds a QR banner image as raw bytes and the
 * other its content type. Rolling the migration back removes both columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261117161557_QrBanner")]
    public partial class QrBanner : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows need no default and stay null until a
            // banner is stored.
            migrationBuilder.AddColumn<byte[]>(
                name: "QrBanner",
                table: "business_settings",
                type: "bytea",
                nullable: true);

            // Nothing in the schema requires this to be set together with QrBanner.
            migrationBuilder.AddColumn<string>(
                name: "QrBannerContentType",
                table: "business_settings",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this column discards any stored banner bytes, and running Up again does not
            // bring them back.
            migrationBuilder.DropColumn(
                name: "QrBanner",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "QrBannerContentType",
                table: "business_settings");
        }
    }
}
