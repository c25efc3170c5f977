using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261022115450_JobCards")]
    public partial class JobCards : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

    }
}
