using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261003172946_GatewaySettlementsAndRelay")]
    public partial class GatewaySettlementsAndRelay : Migration
    {
    }
}
