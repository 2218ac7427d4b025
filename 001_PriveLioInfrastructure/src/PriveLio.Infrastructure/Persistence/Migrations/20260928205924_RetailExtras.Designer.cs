using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class RetailExtras : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "label_prints");

            migrationBuilder.DropTable(
                name: "missed_sales");

            migrationBuilder.DropColumn(
                name: "expiry_date",
                table: "purchase_receipt_lines");

            migrationBuilder.DropColumn(
                name: "track_expiry",
                table: "products");
        }
    }
}
