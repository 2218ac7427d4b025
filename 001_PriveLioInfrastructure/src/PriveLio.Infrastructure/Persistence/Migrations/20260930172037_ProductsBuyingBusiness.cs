/*
 * Extends the schema with store-wide settings for buying, documents, numbering, barcodes, item
 * defaults, opening hours, supplier returns and transfers, and adds a per-receipt table of
 * purchase charges. Up first adds columns to supplier_returns, store_settings, purchase_receipts,
 * purchase_receipt_lines and branch_transfers. It then rewrites the format of three existing
 * number series, and finally creates purchase_charges with its foreign key and index. Every
 * non-nullable column added here carries a default, so rows already in these tables stay valid;
 * nullable columns are left null on existing rows. The SQL updates need number_series to exist
 * already, and the new table needs purchase_receipts for its foreign key.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PriveLio.Infrastructure.Persistence.StoreDbContext))]
    [Migration("20260930172037_ProductsBuyingBusiness")]
    public partial class ProductsBuyingBusiness : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so supplier returns created before this change keep a null
            // approver name.
            migrationBuilder.AddColumn<string>(
                name: "approved_by_name",
                table: "supplier_returns",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // Booleans are stored as INTEGER, so every existing supplier return gets 0 (false)
            // here.
            migrationBuilder.AddColumn<bool>(
                name: "past_shop_limit",
                table: "supplier_returns",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Each settings group gets its own INTEGER version column, all starting at 1 for
            // existing rows, like the other version columns below.
            migrationBuilder.AddColumn<int>(
                name: "barcode_rules_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Defaults to 0 minutes, so existing stores start with no cutoff offset.
            migrationBuilder.AddColumn<int>(
                name: "business_day_cutoff_minutes",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "business_day_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<int>(
                name: "buying_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // The text defaults below are written into every existing store_settings row, so their
            // values must fit the maxLength given alongside.
            migrationBuilder.AddColumn<string>(
                name: "document_date_format",
                table: "store_settings",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "dd-MM-yyyy");

            migrationBuilder.AddColumn<string>(
                name: "document_language",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "en");

            migrationBuilder.AddColumn<string>(
                name: "document_number_grouping",
                table: "store_settings",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "western");

            migrationBuilder.AddColumn<int>(
                name: "documents_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Duplicate barcodes and expired-item sales both start as "allow" for existing stores,
            // which keeps a store that never opens these settings as permissive as before.
            migrationBuilder.AddColumn<string>(
                name: "duplicate_barcodes",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "allow");

            migrationBuilder.AddColumn<string>(
                name: "expired_sale",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "allow");

            migrationBuilder.AddColumn<int>(
                name: "expiry_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Both reorder defaults are nullable with no default value, so existing stores have
            // none set until someone chooses one.
            migrationBuilder.AddColumn<long>(
                name: "item_default_reorder_loose_qty",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "item_default_reorder_qty",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // Unlike the reorder fields, the default tax rate is non-nullable and existing rows
            // get 0L.
            migrationBuilder.AddColumn<long>(
                name: "item_default_tax_rate",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<int>(
                name: "item_defaults_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Existing stores start on the "value" landed-cost method; the receipt-level
            // charges_method column added further down is nullable and has no default.
            migrationBuilder.AddColumn<string>(
                name: "landed_cost_method",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "value");

            // Opening hours are kept as one JSON string of up to 2000 characters and are null
            // until set.
            migrationBuilder.AddColumn<string>(
                name: "opening_hours_json",
                table: "store_settings",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "opening_hours_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<string>(
                name: "own_barcode",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "sku");

            // Prefix default "20" fits within the 4-character limit; it is stored as TEXT so
            // leading zeros in a prefix would be kept.
            migrationBuilder.AddColumn<string>(
                name: "own_barcode_prefix",
                table: "store_settings",
                type: "TEXT",
                maxLength: 4,
                nullable: false,
                defaultValue: "20");

            // Purchase and SKU numbering both default to 6 digits for existing stores.
            migrationBuilder.AddColumn<int>(
                name: "purchase_number_digits",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 6);

            // This pattern default and the "never" restart default below match, piece for piece,
            // the format strings that the SQL updates later write into number_series.
            migrationBuilder.AddColumn<string>(
                name: "purchase_number_pattern",
                table: "store_settings",
                type: "TEXT",
                maxLength: 40,
                nullable: false,
                defaultValue: "{branch}-P{seq}");

            migrationBuilder.AddColumn<string>(
                name: "purchase_number_restart",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "never");

            migrationBuilder.AddColumn<int>(
                name: "purchase_numbers_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<int>(
                name: "sku_digits",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 6);

            migrationBuilder.AddColumn<string>(
                name: "sku_prefix",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "IT");

            // Null until set, so existing stores have no default supplier credit period.
            migrationBuilder.AddColumn<int>(
                name: "supplier_default_credit_days",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "supplier_payment_number_pattern",
                table: "store_settings",
                type: "TEXT",
                maxLength: 40,
                nullable: false,
                defaultValue: "{branch}-PV{seq}");

            migrationBuilder.AddColumn<string>(
                name: "supplier_payment_tender",
                table: "store_settings",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // Supplier-return approval starts off (0) for existing stores; transfer_send_approval
            // further down does the same.
            migrationBuilder.AddColumn<bool>(
                name: "supplier_return_approval",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The return limit starts as "off", and its days column is nullable, so existing
            // stores have neither a limit mode nor a day count in force.
            migrationBuilder.AddColumn<string>(
                name: "supplier_return_limit",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "off");

            migrationBuilder.AddColumn<int>(
                name: "supplier_return_limit_days",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "supplier_return_number_pattern",
                table: "store_settings",
                type: "TEXT",
                maxLength: 40,
                nullable: false,
                defaultValue: "{branch}-PR{seq}");

            // The only boolean here that defaults to true, so receiving transfers short stays
            // enabled for existing stores.
            migrationBuilder.AddColumn<bool>(
                name: "transfer_receive_short",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "transfer_send_approval",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "transfers_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Nullable with no default, so receipts saved earlier carry no charges method.
            migrationBuilder.AddColumn<string>(
                name: "charges_method",
                table: "purchase_receipts",
                type: "TEXT",
                maxLength: 10,
                nullable: true);

            // The three charge totals default to 0L, so existing receipts read as having no
            // charges, which matches the empty purchase_charges table created below.
            migrationBuilder.AddColumn<long>(
                name: "charges_on_bill",
                table: "purchase_receipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "charges_paid_cash",
                table: "purchase_receipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "charges_total",
                table: "purchase_receipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Existing receipt lines get a landed cost of 0L rather than a value computed from
            // their cost, since the migration runs no SQL to fill it.
            migrationBuilder.AddColumn<long>(
                name: "landed_cost",
                table: "purchase_receipt_lines",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Same nullable 120-character approver name as on supplier_returns, here for branch
            // transfers.
            migrationBuilder.AddColumn<string>(
                name: "approved_by_name",
                table: "branch_transfers",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // The new format joins the pattern and the restart mode with a pipe, here
            // "{branch}-P{seq}" and "never", which match the defaults of purchase_number_pattern
            // and purchase_number_restart. Only rows with a null counter_id are changed; rows tied
            // to a counter keep their format.
            migrationBuilder.Sql(@"UPDATE number_series SET format = '{branch}-P{seq}|never' WHERE document_type = 'purchase' AND counter_id IS NULL;");

            // Same rewrite for supplier returns, pairing the "-PR" pattern, the default of
            // supplier_return_number_pattern, with "never".
            migrationBuilder.Sql(@"UPDATE number_series SET format = '{branch}-PR{seq}|never' WHERE document_type = 'supplier_return' AND counter_id IS NULL;");

            // Same rewrite for supplier payments, using the "-PV" pattern default of
            // supplier_payment_number_pattern.
            migrationBuilder.Sql(@"UPDATE number_series SET format = '{branch}-PV{seq}|never' WHERE document_type = 'supplier_payment' AND counter_id IS NULL;");

            // Each row is one charge on a purchase receipt, numbered by line_no within that
            // receipt. Amounts are stored as whole-number INTEGERs like the receipt totals above,
            // and paid_on_bill records which of the two receipt charge totals a charge belongs to.
            // Guid columns are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "purchase_charges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    paid_on_bill = table.Column<bool>(type: "INTEGER", nullable: false),
                    server_seq = table.Column<int>(type: "INTEGER", nullable: true),
                    account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    device_id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the id Guid alone, so line_no is not enforced as unique per
                    // receipt.
                    table.PrimaryKey("PK_purchase_charges", x => x.id);
                    // Restrict makes the database refuse to delete a purchase receipt while
                    // charges still reference it, so charges must be removed first.
                    table.ForeignKey(
                        name: "FK_purchase_charges_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Non-unique index on receipt_id, so looking up all charges of one receipt can use the
            // index instead of scanning the table.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_charges_receipt_id",
                table: "purchase_charges",
                column: "receipt_id");
        }
    }
}
