/*
 * Rolls back this EF Core migration by dropping the customer_vehicles, job_card_lines and
 * job_cards tables from the PostgreSQL schema, one DropTable operation each, run in the order
 * listed.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    public partial class JobCards : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "customer_vehicles");

            migrationBuilder.DropTable(
                name: "job_card_lines");

            // job_cards is dropped last, after job_card_lines.
            migrationBuilder.DropTable(
                name: "job_cards");
        }
    }
}
