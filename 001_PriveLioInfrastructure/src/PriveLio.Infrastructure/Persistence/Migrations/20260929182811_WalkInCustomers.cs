/*
 * Extends the schema by adding five settings columns to store_settings and two buyer columns to
 * sales. Down drops the same seven columns, so rolling back discards whatever values they hold.
 * Each non-nullable column has a default, which lets the column be added to a table that already
 * has rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929182811_WalkInCustomers")]
    public partial class WalkInCustomers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The bool is stored as INTEGER, and existing settings rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "customer_required",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows receive the text "off", since a non-nullable text column needs a value
            // for data that is already there.
            migrationBuilder.AddColumn<string>(
                name: "walk_in_buyer_details",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "off");

            // Nullable with no default, so existing rows hold NULL until the application writes a
            // value.
            migrationBuilder.AddColumn<long>(
                name: "walk_in_buyer_required_from",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // Existing rows are filled with "Walk-in customer".
            migrationBuilder.AddColumn<string>(
                name: "walk_in_name",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "Walk-in customer");

            // Existing rows start at 1.
            migrationBuilder.AddColumn<int>(
                name: "walk_in_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Nullable, so sales recorded before this migration keep NULL buyer details.
            migrationBuilder.AddColumn<string>(
                name: "buyer_name",
                table: "sales",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "buyer_phone",
                table: "sales",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop removes stored data for good; running Up again restores only the defaults,
            // not earlier values.
            migrationBuilder.DropColumn(
                name: "customer_required",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "walk_in_buyer_details",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "walk_in_buyer_required_from",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "walk_in_name",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "walk_in_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "buyer_name",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "buyer_phone",
                table: "sales");
        }
    }
}
