/*
 * Applies a schema step that adds nullable columns to stock_count_lines, incoming_transfers and
 * incoming_transfer_lines, and creates a transfer_item_maps table that links a sending branch's
 * product id to a local product. Up makes these changes and Down reverses each one, dropping the
 * new table and the six added columns. The DbContext and Migration attributes bind this step to
 * StoreDbContext and give it the id that orders it among the other migrations.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261005152417_Round12AuditFixes")]
    public partial class Round12AuditFixes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so rows already in these tables get NULL and need no
            // default value; the DateTime is stored as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "entered_at_utc",
                table: "stock_count_lines",
                type: "TEXT",
                nullable: true);

            // Declared with a maximum length of two characters.
            migrationBuilder.AddColumn<string>(
                name: "sender_in_store_prefix",
                table: "incoming_transfers",
                type: "TEXT",
                maxLength: 2,
                nullable: true);

            // The bool is stored as INTEGER, and NULL stays distinct from false for transfers that
            // existed before this column.
            migrationBuilder.AddColumn<bool>(
                name: "sender_shares_barcode_rules",
                table: "incoming_transfers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "factor",
                table: "incoming_transfer_lines",
                type: "INTEGER",
                nullable: true);

            // matched_by and unit_code both declare a maximum length of 16.
            migrationBuilder.AddColumn<string>(
                name: "matched_by",
                table: "incoming_transfer_lines",
                type: "TEXT",
                maxLength: 16,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unit_code",
                table: "incoming_transfer_lines",
                type: "TEXT",
                maxLength: 16,
                nullable: true);

            // Every column except created_by_user_id is required, and Guid and DateTime values are
            // stored as TEXT.
            migrationBuilder.CreateTable(
                name: "transfer_item_maps",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_store_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sender_product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    local_product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sender_product_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by_user_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_transfer_item_maps", x => x.id);
                    // Restrict blocks deleting a product while any map row still points to it
                    // through local_product_id; tenant_id and from_store_branch_id get no foreign
                    // key here.
                    table.ForeignKey(
                        name: "FK_transfer_item_maps_products_local_product_id",
                        column: x => x.local_product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_transfer_item_maps_local_product_id",
                table: "transfer_item_maps",
                column: "local_product_id");

            // Unique over the three columns, so each tenant holds at most one map per sending
            // branch and sender product, and inserting a second map for the same three values
            // fails.
            migrationBuilder.CreateIndex(
                name: "ix_transfer_item_maps_tenant_id_from_store_branch_id_sender_product_id",
                table: "transfer_item_maps",
                columns: new[] { "tenant_id", "from_store_branch_id", "sender_product_id" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its foreign key and both of its indexes.
            migrationBuilder.DropTable(
                name: "transfer_item_maps");

            // Dropping these columns discards any values written to them after Up ran.
            migrationBuilder.DropColumn(
                name: "entered_at_utc",
                table: "stock_count_lines");

            migrationBuilder.DropColumn(
                name: "sender_in_store_prefix",
                table: "incoming_transfers");

            migrationBuilder.DropColumn(
                name: "sender_shares_barcode_rules",
                table: "incoming_transfers");

            migrationBuilder.DropColumn(
                name: "factor",
                table: "incoming_transfer_lines");

            migrationBuilder.DropColumn(
                name: "matched_by",
                table: "incoming_transfer_lines");

            migrationBuilder.DropColumn(
                name: "unit_code",
                table: "incoming_transfer_lines");
        }
    }
}
