/*
 * Migration step that adds columns to supplier returns, return lines, stock adjustments and role
 * settings, creates a table logging moves of purchase receipts between suppliers, and indexes the
 * new reference columns. Up runs in order: columns first, then the new table with its key and
 * foreign keys, then indexes, since those on the new table need it to exist. Non-nullable
 * additions carry defaults so rows already present get a value, while nullable ones leave those
 * rows null. Guids, dates and timestamps are stored as TEXT, and booleans and amounts as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Round 13b (accounting corrections):
    ///   B1  supplier_returns.status, DEFAULT 1.
    ///   B2  supplier_returns void columns (reason, when, by whom).
    ///   B3  supplier_return_lines.from_receipt_id/number.
    ///   B4  stock_adjustments.corrects_adjustment_id/number + stock_adjustment_lines.corrects_line_id.
    ///   B6  stock_adjustment_lines.opening_value, DEFAULT 0.
    ///   B7  new table purchase_supplier_changes (log of a purchase receipt moved between suppliers).
    ///   B8  role_settings.owner_cash, DEFAULT false.
    /// </summary>
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261005211501_Round13bAccountingCorrections")]
    public partial class Round13bAccountingCorrections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing supplier returns get status 1 because the column is non-nullable and each
            // current row needs a value; new inserts also get 1 unless they set another.
            migrationBuilder.AddColumn<int>(
                name: "status", table: "supplier_returns", type: "INTEGER", nullable: false, defaultValue: 1);

            // All four void columns are nullable, so returns never voided, including every row
            // already present, keep nulls here.
            migrationBuilder.AddColumn<string>(
                name: "void_reason", table: "supplier_returns", type: "TEXT", maxLength: 500, nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "voided_at_utc", table: "supplier_returns", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<Guid>(
                name: "voided_by", table: "supplier_returns", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>(
                name: "voided_by_name", table: "supplier_returns", type: "TEXT", maxLength: 120, nullable: true);

            // Nullable link from a return line to the receipt it came from, with that receipt's
            // number kept as text; lines predating this step have neither.
            migrationBuilder.AddColumn<Guid>(
                name: "from_receipt_id", table: "supplier_return_lines", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>(
                name: "from_receipt_number", table: "supplier_return_lines", type: "TEXT", maxLength: 60, nullable: true);

            // Together with corrects_number this points an adjustment at the one it corrects;
            // ordinary adjustments leave both null.
            migrationBuilder.AddColumn<Guid>(
                name: "corrects_adjustment_id", table: "stock_adjustments", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>(
                name: "corrects_number", table: "stock_adjustments", type: "TEXT", maxLength: 60, nullable: true);

            // Line-level counterpart of corrects_adjustment_id, pointing at the single line being
            // corrected.
            migrationBuilder.AddColumn<Guid>(
                name: "corrects_line_id", table: "stock_adjustment_lines", type: "TEXT", nullable: true);

            // Non-nullable 64-bit column; the 0L literal matches its long type and fills existing
            // lines with 0.
            migrationBuilder.AddColumn<long>(
                name: "opening_value", table: "stock_adjustment_lines", type: "INTEGER", nullable: false, defaultValue: 0L);

            // Stored as INTEGER; existing role settings rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "owner_cash", table: "role_settings", type: "INTEGER", nullable: false, defaultValue: false);

            // Each row records one supplier move of a receipt: both supplier ids with names copied
            // as text, the moved amount, ledger positions as text, the business date, and creator
            // and device. created_by is its only nullable column.
            migrationBuilder.CreateTable(
                name: "purchase_supplier_changes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    to_supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    to_supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    moved_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    ledger_positions = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    created_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    device_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_supplier_changes", x => x.id);
                    // Restrict means deleting a purchase receipt that still has change rows is
                    // rejected instead of cascading, so the log cannot lose entries that way.
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Restricted like the receipt key: a supplier on either side of any logged
                    // move cannot be deleted while that row exists.
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_suppliers_from_supplier_id",
                        column: x => x.from_supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_suppliers_to_supplier_id",
                        column: x => x.to_supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Non-unique indexes for lookups by the new reference columns, such as finding the
            // return lines drawn from one receipt; many rows may share a value.
            migrationBuilder.CreateIndex("ix_supplier_return_lines_from_receipt_id", "supplier_return_lines", "from_receipt_id");
            migrationBuilder.CreateIndex("ix_stock_adjustments_corrects_adjustment_id", "stock_adjustments", "corrects_adjustment_id");
            migrationBuilder.CreateIndex("ix_stock_adjustment_lines_corrects_line_id", "stock_adjustment_lines", "corrects_line_id");
            // Unique, so a second change row with the same command_id is rejected and replaying
            // one command cannot log the move twice.
            migrationBuilder.CreateIndex("ix_purchase_supplier_changes_command_id", "purchase_supplier_changes", "command_id", unique: true);
            migrationBuilder.CreateIndex("ix_purchase_supplier_changes_from_supplier_id", "purchase_supplier_changes", "from_supplier_id");
            migrationBuilder.CreateIndex("ix_purchase_supplier_changes_receipt_id", "purchase_supplier_changes", "receipt_id");
            migrationBuilder.CreateIndex("ix_purchase_supplier_changes_to_supplier_id", "purchase_supplier_changes", "to_supplier_id");
        }
    }
}
