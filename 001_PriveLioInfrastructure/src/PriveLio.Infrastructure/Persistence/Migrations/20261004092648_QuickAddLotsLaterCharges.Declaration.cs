#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class QuickAddLotsLaterCharges : Migration
    {
    }
}
