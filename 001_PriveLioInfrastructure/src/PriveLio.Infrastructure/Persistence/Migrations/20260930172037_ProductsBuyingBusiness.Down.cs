/*
 * Reverts this migration's schema changes when Entity Framework Core rolls the database back past
 * it. One table is dropped, and individual columns are removed from five existing tables. Each
 * MigrationBuilder call only queues an operation. EF Core turns the queued list into provider SQL
 * and runs it in the order written. Every dropped column loses its stored values, so rolling back
 * and then forward again does not bring that data back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ProductsBuyingBusiness : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the whole table deletes every row it holds along with its structure. It is
            // the first operation queued, ahead of all the column drops.
            migrationBuilder.DropTable(
                name: "purchase_charges");

            // Only two columns leave supplier_returns. The table, its rows and its other columns
            // stay in place.
            migrationBuilder.DropColumn(
                name: "approved_by_name",
                table: "supplier_returns");

            migrationBuilder.DropColumn(
                name: "past_shop_limit",
                table: "supplier_returns");

            // From here through transfers_version, thirty-six store_settings columns are dropped,
            // one per call. The set of settings reverted is exactly the names listed, and removing
            // a call keeps that column and its values.
            migrationBuilder.DropColumn(
                name: "barcode_rules_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "business_day_cutoff_minutes",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "business_day_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "buying_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "document_date_format",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "document_language",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "document_number_grouping",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "documents_version",
                table: "store_settings");

            // Dropping a column clears it from every store_settings row at once, not just the
            // current store's row.
            migrationBuilder.DropColumn(
                name: "duplicate_barcodes",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "expired_sale",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "expiry_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "item_default_reorder_loose_qty",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "item_default_reorder_qty",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "item_default_tax_rate",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "item_defaults_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "landed_cost_method",
                table: "store_settings");

            // As with every column here, the value is dropped together with its contents, so
            // anything stored in it is gone after the rollback.
            migrationBuilder.DropColumn(
                name: "opening_hours_json",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "opening_hours_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "own_barcode",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "own_barcode_prefix",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "purchase_number_digits",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "purchase_number_pattern",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "purchase_number_restart",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "purchase_numbers_version",
                table: "store_settings");

            // The two SKU columns are dropped separately, so each name must match the database
            // column exactly or that operation fails when the SQL runs.
            migrationBuilder.DropColumn(
                name: "sku_digits",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sku_prefix",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_default_credit_days",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_payment_number_pattern",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_payment_tender",
                table: "store_settings");

            // The supplier_return settings in this block are all store_settings columns, separate
            // from the two supplier_returns columns dropped above.
            migrationBuilder.DropColumn(
                name: "supplier_return_approval",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_return_limit",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_return_limit_days",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "supplier_return_number_pattern",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "transfer_receive_short",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "transfer_send_approval",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "transfers_version",
                table: "store_settings");

            // These four charges columns are the only ones taken from purchase_receipts. Receipt
            // rows and their remaining columns are kept.
            migrationBuilder.DropColumn(
                name: "charges_method",
                table: "purchase_receipts");

            migrationBuilder.DropColumn(
                name: "charges_on_bill",
                table: "purchase_receipts");

            migrationBuilder.DropColumn(
                name: "charges_paid_cash",
                table: "purchase_receipts");

            migrationBuilder.DropColumn(
                name: "charges_total",
                table: "purchase_receipts");

            // Only landed_cost leaves purchase_receipt_lines. The line rows survive, but any
            // per-line value stored in this column is lost on rollback.
            migrationBuilder.DropColumn(
                name: "landed_cost",
                table: "purchase_receipt_lines");

            // This is the last queued operation. The approved_by_name dropped earlier from
            // supplier_returns is a different column, so branch_transfers needs its own call here.
            migrationBuilder.DropColumn(
                name: "approved_by_name",
                table: "branch_transfers");
        }
    }
}
