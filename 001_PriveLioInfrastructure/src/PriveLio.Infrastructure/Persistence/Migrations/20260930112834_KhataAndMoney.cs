/*
 * Rolls the database schema back through EF Core's Down step by dropping three tables and then
 * removing columns from store_settings, sales and cash_movements. Each call runs in the order
 * written, and any data held in the removed tables or columns is discarded rather than preserved.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class KhataAndMoney : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a whole table deletes its rows as well, so a rollback cannot be undone by
        // re-applying the migration without losing expense category, account opening and
        // allocation data.
        migrationBuilder.DropTable(
            name: "expense_categories");

        migrationBuilder.DropTable(
            name: "money_account_openings");

        migrationBuilder.DropTable(
            name: "payment_allocations");

        // The next twelve drops all target store_settings; each column is named with its table, so
        // a column sharing a name elsewhere is unaffected.
        migrationBuilder.DropColumn(
            name: "khata_over_limit",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "khata_overdue",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "khata_overdue_days",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "khata_version",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "payment_allocation",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statement_detail",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statement_footer_note",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statement_items",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statement_paper",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statement_show",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "statements_version",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "transfer_approval_from",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "khata_limit",
            table: "sales");

        migrationBuilder.DropColumn(
            name: "khata_over_limit_by",
            table: "sales");

        // This khata_overdue_days is the sales column; the same name on store_settings was dropped
        // separately above.
        migrationBuilder.DropColumn(
            name: "khata_overdue_days",
            table: "sales");

        migrationBuilder.DropColumn(
            name: "khata_override",
            table: "sales");

        migrationBuilder.DropColumn(
            name: "khata_override_by",
            table: "sales");

        // The last step removes the single column added to cash_movements.
        migrationBuilder.DropColumn(
            name: "approved_by_name",
            table: "cash_movements");
    }
}
