/*
 * An EF Core migration that adds a nullable integer Round column to bar_qr_order_staff and a
 * nullable uuid CollectedByUserId column to bar_kitchen_orders, and drops both again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261115133159_OrderPaymentPickup")]
    public partial class OrderPaymentPickup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid without a value and no default is needed.
            migrationBuilder.AddColumn<int>(
                name: "Round",
                table: "bar_qr_order_staff",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CollectedByUserId",
                table: "bar_kitchen_orders",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns on rollback discards any values written to them since the
            // upgrade.
            migrationBuilder.DropColumn(
                name: "Round",
                table: "bar_qr_order_staff");

            migrationBuilder.DropColumn(
                name: "CollectedByUserId",
                table: "bar_kitchen_orders");
        }
    }
}
