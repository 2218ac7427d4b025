/*
 * Reverses this migration's schema changes by dropping six tables and one products index, then
 * removing columns from five existing tables with raw SQL. The steps run in the order written
 * inside one Down call, and the table drops come first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261004092648_QuickAddLotsLaterCharges")]
    public partial class QuickAddLotsLaterCharges : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The charge item and line tables, and the count-lot and lot-move tables, are dropped
            // before purchase_later_charges and stock_lots, so any foreign keys they hold are gone
            // before their targets are dropped.
            migrationBuilder.DropTable(
                name: "purchase_later_charge_items");

            migrationBuilder.DropTable(
                name: "purchase_later_charge_lines");

            migrationBuilder.DropTable(
                name: "stock_count_lots");

            migrationBuilder.DropTable(
                name: "stock_lot_moves");

            migrationBuilder.DropTable(
                name: "purchase_later_charges");

            migrationBuilder.DropTable(
                name: "stock_lots");

            // The products index is dropped on its own before the products columns are removed.
            migrationBuilder.DropIndex(
                name: "ix_products_tenant_id_needs_review",
                table: "products");

            // Passing false keeps each statement inside the migration's transaction. DROP COLUMN
            // without IF EXISTS raises an error when a column is absent, which rolls back the
            // whole Down.
            migrationBuilder.Sql("ALTER TABLE \"store_settings\" DROP COLUMN \"quick_add_mode\";", false);
            migrationBuilder.Sql("ALTER TABLE \"store_settings\" DROP COLUMN \"quick_add_version\";", false);
            migrationBuilder.Sql("ALTER TABLE \"store_settings\" DROP COLUMN \"stock_lots_built_at_utc\";", false);
            migrationBuilder.Sql("ALTER TABLE \"stock_adjustment_lines\" DROP COLUMN \"batch_no\";", false);
            migrationBuilder.Sql("ALTER TABLE \"stock_adjustment_lines\" DROP COLUMN \"expiry_date\";", false);
            migrationBuilder.Sql("ALTER TABLE \"purchase_receipt_lines\" DROP COLUMN \"batch_no\";", false);
            migrationBuilder.Sql("ALTER TABLE \"products\" DROP COLUMN \"added_at_till_at_utc\";", false);
            migrationBuilder.Sql("ALTER TABLE \"products\" DROP COLUMN \"added_at_till_by\";", false);
            migrationBuilder.Sql("ALTER TABLE \"products\" DROP COLUMN \"needs_review\";", false);
            migrationBuilder.Sql("ALTER TABLE \"products\" DROP COLUMN \"reviewed_at_utc\";", false);
            migrationBuilder.Sql("ALTER TABLE \"products\" DROP COLUMN \"reviewed_by\";", false);
            migrationBuilder.Sql("ALTER TABLE \"incoming_transfer_lines\" DROP COLUMN \"lots_json\";", false);
            migrationBuilder.Sql("ALTER TABLE \"branch_transfer_lines\" DROP COLUMN \"lots_json\";", false);
        }
    }
}
