/*
 * Schema migration that adds quick-add product settings, batch and expiry tracking for stock, and
 * charges such as duty, clearing and freight that are recorded against a purchase receipt. Up
 * first adds columns to existing tables. It then creates six tables, building each table that a
 * foreign key points to before the table that refers to it. It ends by creating the indexes over
 * the new columns and tables. Every foreign key here uses Restrict, so a parent row cannot be
 * deleted while child rows still point at it. Guids, dates and times are stored as TEXT, while
 * quantities, amounts, flags and status codes are stored as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261004092648_QuickAddLotsLaterCharges")]
    public partial class QuickAddLotsLaterCharges : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default, so every existing store_settings row is
            // filled with "off" when it is added instead of being left without a value.
            migrationBuilder.AddColumn<string>(
                name: "quick_add_mode",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "off");

            // The same default-fill rule applies here, so every existing settings row starts at
            // version 1.
            migrationBuilder.AddColumn<int>(
                name: "quick_add_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // This column is nullable with no default, so it is NULL on every existing row until
            // code writes a time into it.
            migrationBuilder.AddColumn<DateTime>(
                name: "stock_lots_built_at_utc",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            // This 40-character limit matches batch_no on purchase_receipt_lines, stock_count_lots
            // and stock_lots, so a batch number copied between them fits each column.
            migrationBuilder.AddColumn<string>(
                name: "batch_no",
                table: "stock_adjustment_lines",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // The date-only value is stored as TEXT. It is nullable, so adjustment lines without
            // an expiry stay valid, and that includes all rows that existed before this column.
            migrationBuilder.AddColumn<DateOnly>(
                name: "expiry_date",
                table: "stock_adjustment_lines",
                type: "TEXT",
                nullable: true);

            // The column is nullable, so receipt lines saved before this change need no value.
            migrationBuilder.AddColumn<string>(
                name: "batch_no",
                table: "purchase_receipt_lines",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // This pair records when and by whom a product was added at the till. Both columns are
            // nullable, so products created any other way leave them NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "added_at_till_at_utc",
                table: "products",
                type: "TEXT",
                nullable: true);

            // The declared length is 200, while reviewed_by below allows only 120.
            migrationBuilder.AddColumn<string>(
                name: "added_at_till_by",
                table: "products",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // A bool is stored as INTEGER and defaults to false, so no existing product is flagged
            // by this migration. It is indexed together with tenant_id further down.
            migrationBuilder.AddColumn<bool>(
                name: "needs_review",
                table: "products",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Both review columns are nullable and independent of needs_review, and the schema
            // does not tie them to the flag's value.
            migrationBuilder.AddColumn<DateTime>(
                name: "reviewed_at_utc",
                table: "products",
                type: "TEXT",
                nullable: true);

            // This column is nullable, with up to 120 characters.
            migrationBuilder.AddColumn<string>(
                name: "reviewed_by",
                table: "products",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // This is a single text column per transfer line, up to 4000 characters, rather than a
            // child table. No constraint here checks its contents.
            migrationBuilder.AddColumn<string>(
                name: "lots_json",
                table: "incoming_transfer_lines",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            // This uses the same column name and length as on incoming_transfer_lines, so a value
            // from one table fits the other.
            migrationBuilder.AddColumn<string>(
                name: "lots_json",
                table: "branch_transfer_lines",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            // This is the charge header, one row per charge posted against a receipt. duty,
            // clearing, freight, other and total are separate non-null integers, and nothing in
            // the schema requires total to equal their sum. Audit columns for creation are
            // required, while those for posting and voiding are nullable and stay NULL until those
            // steps happen.
            migrationBuilder.CreateTable(
                name: "purchase_later_charges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    receipt_no = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    value_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    duty = table.Column<long>(type: "INTEGER", nullable: false),
                    clearing = table.Column<long>(type: "INTEGER", nullable: false),
                    freight = table.Column<long>(type: "INTEGER", nullable: false),
                    currency = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    other = table.Column<long>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    reference_no = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    remark = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    reverses_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_by_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    posted_by_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    posted_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    void_reason = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    voided_by_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The charge id is the key that both the items and lines tables below point
                    // to.
                    table.PrimaryKey("PK_purchase_later_charges", x => x.id);
                    // purchase_receipts must already exist when this runs. Restrict means a
                    // receipt cannot be deleted while any charge refers to it.
                    table.ForeignKey(
                        name: "FK_purchase_later_charges_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table holds lot-level rows under a stock count line, one per lot_key, with
            // counted, expected and a nullable variance quantity.
            migrationBuilder.CreateTable(
                name: "stock_count_lots",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    count_line_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    lot_key = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    expected_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    variance_qty = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The id is the only key, and uniqueness of lot_key within a line comes from
                    // an index created later.
                    table.PrimaryKey("PK_stock_count_lots", x => x.id);
                    // stock_count_lines must already exist. A count line that has lots cannot be
                    // deleted until its lots are removed.
                    table.ForeignKey(
                        name: "FK_stock_count_lots_stock_count_lines_count_line_id",
                        column: x => x.count_line_id,
                        principalTable: "stock_count_lines",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table holds the on-hand quantity per lot at a location. stock_lot_moves is
            // created after it because its foreign key points here.
            migrationBuilder.CreateTable(
                name: "stock_lots",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    origin_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    lot_key = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    qty_on_hand = table.Column<long>(type: "INTEGER", nullable: false),
                    first_received_on = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    supplier_batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    origin_ref = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is set here, and uniqueness per location, product,
                    // state and lot key is enforced by an index at the end of Up.
                    table.PrimaryKey("PK_stock_lots", x => x.id);
                });

            // These are the cost items of a charge, numbered by line_no. capitalise is a bool
            // stored as INTEGER, while tax_rate_bp, payee and account are nullable.
            migrationBuilder.CreateTable(
                name: "purchase_later_charge_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    charge_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    capitalise = table.Column<bool>(type: "INTEGER", nullable: false),
                    tax_rate_bp = table.Column<int>(type: "INTEGER", nullable: true),
                    payee_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    payee_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    basis = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    account_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Each item has its own key, apart from its position within the charge.
                    table.PrimaryKey("PK_purchase_later_charge_items", x => x.id);
                    // This table is created after purchase_later_charges so that the foreign key
                    // has a table to point to. A charge that still has items cannot be deleted.
                    table.ForeignKey(
                        name: "FK_purchase_later_charge_items_purchase_later_charges_charge_id",
                        column: x => x.charge_id,
                        principalTable: "purchase_later_charges",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // These are the per-receipt-line results of a charge, storing quantity, line total,
            // old_cost, allocated and new_cost side by side. No check constraint relates new_cost
            // to the other two.
            migrationBuilder.CreateTable(
                name: "purchase_later_charge_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    charge_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_line_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    unit = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    line_total = table.Column<long>(type: "INTEGER", nullable: false),
                    old_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    allocated = table.Column<long>(type: "INTEGER", nullable: false),
                    new_cost = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The row id is separate from receipt_line_id, which is only indexed, so one
                    // receipt line can appear under several charges.
                    table.PrimaryKey("PK_purchase_later_charge_lines", x => x.id);
                    // Restrict applies here too, so a charge's lines must be removed before the
                    // charge itself.
                    table.ForeignKey(
                        name: "FK_purchase_later_charge_lines_purchase_later_charges_charge_id",
                        column: x => x.charge_id,
                        principalTable: "purchase_later_charges",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This is a movement history per lot. signed_qty carries direction through its sign,
            // for example +10 for stock in and -3 for stock out. source_type with source_id, plus
            // an optional source_line_id, identify the document that caused the move.
            migrationBuilder.CreateTable(
                name: "stock_lot_moves",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    lot_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_type = table.Column<int>(type: "INTEGER", nullable: false),
                    signed_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    reason = table.Column<int>(type: "INTEGER", nullable: true),
                    source_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    counter_lot_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    recorded_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    as_at_date = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each move has its own key, so a document can produce several moves for the
                    // same lot.
                    table.PrimaryKey("PK_stock_lot_moves", x => x.id);
                    // A lot that has any recorded move cannot be deleted.
                    table.ForeignKey(
                        name: "FK_stock_lot_moves_stock_lots_lot_id",
                        column: x => x.lot_id,
                        principalTable: "stock_lots",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This index is not unique. It lets queries that filter one tenant's products by
            // needs_review use an index.
            migrationBuilder.CreateIndex(
                name: "ix_products_tenant_id_needs_review",
                table: "products",
                columns: new[] { "tenant_id", "needs_review" });

            // For example, charge A may have items with line_no 1 and 2, and charge B may also
            // have a line_no 1, but a second line_no 1 under A is rejected.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_items_charge_id_line_no",
                table: "purchase_later_charge_items",
                columns: new[] { "charge_id", "line_no" },
                unique: true);

            // The same per-charge numbering rule as for items applies to charge lines.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_lines_charge_id_line_no",
                table: "purchase_later_charge_lines",
                columns: new[] { "charge_id", "line_no" },
                unique: true);

            // This index is not unique, so two charges against the same receipt can each have a
            // line for the same receipt line.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_lines_receipt_line_id",
                table: "purchase_later_charge_lines",
                column: "receipt_line_id");

            // This index is unique, so inserting a second charge with an existing command_id
            // fails, and a repeated command cannot create a duplicate charge.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_command_id",
                table: "purchase_later_charges",
                column: "command_id",
                unique: true);

            // This index is not unique, so a receipt can have many charges, including a charge and
            // a later row that reverses it.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_receipt_id",
                table: "purchase_later_charges",
                column: "receipt_id");

            // Numbers are unique within a tenant only. For example, the same number is allowed for
            // tenants X and Y, but not twice for X.
            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_tenant_id_number",
                table: "purchase_later_charges",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            // Within one count line each lot_key appears once, so counting the same lot again must
            // update its row rather than add another.
            migrationBuilder.CreateIndex(
                name: "ix_stock_count_lots_count_line_id_lot_key",
                table: "stock_count_lots",
                columns: new[] { "count_line_id", "lot_key" },
                unique: true);

            // This supports reading the full move history of a single lot.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_lot_id",
                table: "stock_lot_moves",
                column: "lot_id");

            // source_line_id is nullable and the index is not unique, so many moves with no source
            // line can share NULL.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_source_line_id",
                table: "stock_lot_moves",
                column: "source_line_id");

            // The column order puts source_type first, so lookups by type alone, or by type and
            // id, can use this index.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_source_type_source_id",
                table: "stock_lot_moves",
                columns: new[] { "source_type", "source_id" });

            // This index supports queries that order or filter lots by expiry, and lots with no
            // expiry date are stored with NULL.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_expiry_date",
                table: "stock_lots",
                column: "expiry_date");

            // All four columns are non-null, so the rule always applies. For example, location L,
            // product P, state 1 and key K can exist only once, while the same key with state 2 is
            // a separate allowed row.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_location_id_product_id_state_lot_key",
                table: "stock_lots",
                columns: new[] { "location_id", "product_id", "state", "lot_key" },
                unique: true);

            // This index covers queries for a product's lots in a given state across all
            // locations, which the unique index above cannot serve because it leads with
            // location_id.
            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_product_id_state",
                table: "stock_lots",
                columns: new[] { "product_id", "state" });
        }
    }
}
