/*
 * Adds two columns to the label_prints table when this EF Core migration is applied, and drops
 * them when it is rolled back, so Up and Down mirror each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261005033544_LabelDesigner")]
    public partial class LabelDesigner : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value because this column is non-nullable, so every current
            // print is marked as retail printed; the boolean is stored in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "retail_printed",
                table: "label_prints",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Nullable with no default, so existing rows get null for the wholesale price.
            migrationBuilder.AddColumn<long>(
                name: "wholesale_price",
                table: "label_prints",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any data already stored in both columns.
            migrationBuilder.DropColumn(
                name: "retail_printed",
                table: "label_prints");

            migrationBuilder.DropColumn(
                name: "wholesale_price",
                table: "label_prints");
        }
    }
}
