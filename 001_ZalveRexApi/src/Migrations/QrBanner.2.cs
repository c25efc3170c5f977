using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    public partial class QrBanner : Migration
    {
    }
}
