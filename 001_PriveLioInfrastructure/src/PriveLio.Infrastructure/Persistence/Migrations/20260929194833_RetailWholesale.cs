/*
 * Schema migration, run by EF Core's migration runner for the store context, that adds five
 * non-nullable columns across store_settings, role_settings and counters in Up and removes those
 * same columns in Down. Each added column carries a default, so rows already in the tables get a
 * value when the column appears.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929194833_RetailWholesale")]
    public partial class RetailWholesale : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, every existing store_settings row receives
            // "retail".
            migrationBuilder.AddColumn<string>(
                name: "price_mode",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "retail");

            // Existing rows start at 1.
            migrationBuilder.AddColumn<int>(
                name: "price_mode_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // The boolean is stored as INTEGER, so existing rows get false, written as 0.
            migrationBuilder.AddColumn<bool>(
                name: "wholesale_needs_customer",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing role_settings rows get 0, that is false.
            migrationBuilder.AddColumn<bool>(
                name: "wholesale_switch",
                table: "role_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing counters rows get 1.
            migrationBuilder.AddColumn<int>(
                name: "starting_tier",
                table: "counters",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values written to these columns since Up ran. The five drops
            // are independent, so their order does not matter.
            migrationBuilder.DropColumn(
                name: "price_mode",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "price_mode_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "wholesale_needs_customer",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "wholesale_switch",
                table: "role_settings");

            migrationBuilder.DropColumn(
                name: "starting_tier",
                table: "counters");
        }
    }
}
