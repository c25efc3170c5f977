#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZalveRex.Api.Data.DaltanoDbContext))]
    [Migration("20261015114228_BarModule")]
    public partial class BarModule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

    }
}
