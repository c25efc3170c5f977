#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZalveRex.Api.Data;

#nullable enable

namespace ZalveRex.Api.Migrations
{
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261101000000_MobileMoney")]
    public partial class MobileMoney : Migration
    {
    }
}
