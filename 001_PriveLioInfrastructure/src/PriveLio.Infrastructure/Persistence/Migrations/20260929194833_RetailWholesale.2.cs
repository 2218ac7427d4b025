#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929194833_RetailWholesale")]
    public partial class RetailWholesale : Migration
    {
    }
}
