using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZalveRex.Api.Data;

#nullable disable

namespace ZalveRex.Api.Migrations
{
    [DbContext(typeof(DaltanoDbContext))]
    [Migration("20261114171347_TabQrCustomer")]
    public partial class TabQrCustomer : Migration
    {
    }
}
