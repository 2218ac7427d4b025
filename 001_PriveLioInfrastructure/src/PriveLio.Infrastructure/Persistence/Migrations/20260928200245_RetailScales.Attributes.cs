using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260928200245_RetailScales")]
    public partial class RetailScales : Migration
    {
    }
}
