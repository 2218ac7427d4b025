using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260930112834_KhataAndMoney")]
    public partial class KhataAndMoney : Migration
    {
    }
}
