/*
 * Rolls the schema back when this migration is reverted. It drops the purchase_supplier_changes
 * table first, then three indexes, then the columns on supplier returns, stock adjustments, their
 * lines and role settings. Each index is removed before the column it covers, so no index still
 * refers to a column being dropped. Rows in the dropped table and values in the dropped columns
 * are lost on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class Round13bAccountingCorrections : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The table goes first, with all its rows; no later step here refers to it.
        migrationBuilder.DropTable(
            name: "purchase_supplier_changes");

        // Dropped ahead of from_receipt_id, the column it indexes, further down.
        migrationBuilder.DropIndex(
            name: "ix_supplier_return_lines_from_receipt_id",
            table: "supplier_return_lines");

        migrationBuilder.DropIndex(
            name: "ix_stock_adjustments_corrects_adjustment_id",
            table: "stock_adjustments");

        migrationBuilder.DropIndex(
            name: "ix_stock_adjustment_lines_corrects_line_id",
            table: "stock_adjustment_lines");

        // The five supplier_returns columns go one per call, and their stored values are
        // discarded.
        migrationBuilder.DropColumn(
            name: "status",
            table: "supplier_returns");

        migrationBuilder.DropColumn(
            name: "void_reason",
            table: "supplier_returns");

        migrationBuilder.DropColumn(
            name: "voided_at_utc",
            table: "supplier_returns");

        migrationBuilder.DropColumn(
            name: "voided_by",
            table: "supplier_returns");

        migrationBuilder.DropColumn(
            name: "voided_by_name",
            table: "supplier_returns");

        migrationBuilder.DropColumn(
            name: "from_receipt_id",
            table: "supplier_return_lines");

        migrationBuilder.DropColumn(
            name: "from_receipt_number",
            table: "supplier_return_lines");

        migrationBuilder.DropColumn(
            name: "corrects_adjustment_id",
            table: "stock_adjustments");

        migrationBuilder.DropColumn(
            name: "corrects_number",
            table: "stock_adjustments");

        migrationBuilder.DropColumn(
            name: "corrects_line_id",
            table: "stock_adjustment_lines");

        migrationBuilder.DropColumn(
            name: "opening_value",
            table: "stock_adjustment_lines");

        // owner_cash has no index dropped here, so it needs no earlier step.
        migrationBuilder.DropColumn(
            name: "owner_cash",
            table: "role_settings");
    }
}
