/*
 * Rescales the stored book quantity on every stock count line by a factor of ten: upgrading
 * multiplies it, and rolling back divides it to reverse that scaling.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261004020000_StockCountBookScale")]
    public class StockCountBookScale : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each non-null value moves to the new scale, so a stored 7 becomes 70; rows holding
            // null are skipped and stay null.
            migrationBuilder.Sql(
                "UPDATE stock_count_lines SET book_qty_at_count = book_qty_at_count * 10 WHERE book_qty_at_count IS NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the upgrade's scaling, so a stored 70 returns to 7; null rows are again
            // left alone.
            migrationBuilder.Sql(
                "UPDATE stock_count_lines SET book_qty_at_count = book_qty_at_count / 10 WHERE book_qty_at_count IS NOT NULL;");
        }
    }
}
