using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261027184656_Pharmacy")]
    public partial class Pharmacy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

    }
}
