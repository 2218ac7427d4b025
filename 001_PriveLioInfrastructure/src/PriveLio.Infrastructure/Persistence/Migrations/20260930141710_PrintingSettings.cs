/*
 * Extends the database schema with receipt and label printing settings: ten new columns on
 * store_settings, a nullable urdu_name column on three line tables, and a new receipt_logos table
 * keyed by tenant. EF Core calls Up to apply the migration and Down to revert it, and the
 * DbContext attribute ties it to StoreDbContext. Down removes everything Up adds, so reverting
 * discards any data held in the new columns and table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260930141710_PrintingSettings")]
    public partial class PrintingSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing store_settings rows get NULL here; maxLength records a
            // 40-character limit for the column.
            migrationBuilder.AddColumn<string>(
                name: "label_default_layout",
                table: "store_settings",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // A non-nullable column added to a table that may already hold rows needs a default;
            // each existing row gets "[]", an empty JSON array, so it starts with no stored
            // layouts.
            migrationBuilder.AddColumn<string>(
                name: "label_layouts_json",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // Existing rows start at layout version 1.
            migrationBuilder.AddColumn<int>(
                name: "label_layouts_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Existing rows receive "normal" here and "english" and "en" in the next two columns;
            // each default fits the 10-character limit.
            migrationBuilder.AddColumn<string>(
                name: "receipt_font_size",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "normal");

            migrationBuilder.AddColumn<string>(
                name: "receipt_item_names",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "english");

            migrationBuilder.AddColumn<string>(
                name: "receipt_language",
                table: "store_settings",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "en");

            // The logo hash, height and width columns are all nullable, so existing rows hold NULL
            // in all three.
            migrationBuilder.AddColumn<string>(
                name: "receipt_logo_hash",
                table: "store_settings",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "receipt_logo_height",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "receipt_logo_width",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // The bool is stored in an INTEGER column, and existing rows default to false.
            migrationBuilder.AddColumn<bool>(
                name: "receipt_show_logo",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // urdu_name is added as an optional 200-character column to the return, sale and
            // customer order line tables, and existing lines get NULL.
            migrationBuilder.AddColumn<string>(
                name: "urdu_name",
                table: "sale_return_lines",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "urdu_name",
                table: "sale_lines",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "urdu_name",
                table: "customer_order_lines",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Each row holds raw image bytes in a BLOB along with their content type and
            // dimensions, and Guid and DateTime values are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "receipt_logos",
                columns: table => new
                {
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    bytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    width = table.Column<int>(type: "INTEGER", nullable: false),
                    height = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is tenant_id alone, so the table can hold at most one logo row per
                    // tenant.
                    table.PrimaryKey("PK_receipt_logos", x => x.tenant_id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new table is dropped first, then each column Up added.
            migrationBuilder.DropTable(
                name: "receipt_logos");

            migrationBuilder.DropColumn(
                name: "label_default_layout",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "label_layouts_json",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "label_layouts_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_font_size",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_item_names",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_language",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_logo_hash",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_logo_height",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_logo_width",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_show_logo",
                table: "store_settings");

            // These three drops match the three urdu_name columns that Up adds to the line tables.
            migrationBuilder.DropColumn(
                name: "urdu_name",
                table: "sale_return_lines");

            migrationBuilder.DropColumn(
                name: "urdu_name",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "urdu_name",
                table: "customer_order_lines");
        }
    }
}
