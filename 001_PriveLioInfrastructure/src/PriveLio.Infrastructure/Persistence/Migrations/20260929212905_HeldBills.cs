/*
 * Rolls back the held-bills schema change: Down drops the held_bills table, then removes six
 * held_bills_* columns from store_settings, one call at a time in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class HeldBills : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every held bill stored in it, so a rollback loses that
            // data.
            migrationBuilder.DropTable(
                name: "held_bills");

            // Each DropColumn also discards that setting's stored values for every store_settings
            // row.
            migrationBuilder.DropColumn(
                name: "held_bills_discard_after_hours",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "held_bills_max_per_counter",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "held_bills_note",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "held_bills_policy",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "held_bills_seen_by",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "held_bills_version",
                table: "store_settings");
        }
    }
}
