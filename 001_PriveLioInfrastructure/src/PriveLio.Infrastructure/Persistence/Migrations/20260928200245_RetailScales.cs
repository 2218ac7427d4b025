/*
 * Adds scale-label settings, per-line measurement details and a scale item code to the schema as
 * an EF Core migration. Up adds two required settings columns with defaults, five nullable
 * measurement columns on sale lines, a nullable product code and a composite index. Down reverses
 * these steps, dropping the index before the column it covers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260928200245_RetailScales")]
    public partial class RetailScales : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that already has rows needs a default, so
            // existing store_settings rows receive the JSON text "[]", an empty array.
            migrationBuilder.AddColumn<string>(
                name: "scale_labels_json",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // Existing settings rows start at version 1 rather than 0.
            migrationBuilder.AddColumn<int>(
                name: "scale_labels_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // A long property is stored with column type INTEGER here. Sale lines written before
            // this migration hold null in this and the other measure columns.
            migrationBuilder.AddColumn<long>(
                name: "measure_amount",
                table: "sale_lines",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "measure_device",
                table: "sale_lines",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "measure_raw",
                table: "sale_lines",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "measure_reason",
                table: "sale_lines",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "measure_source",
                table: "sale_lines",
                type: "TEXT",
                nullable: true);

            // Nullable, so existing products start without a code.
            migrationBuilder.AddColumn<string>(
                name: "scale_item_code",
                table: "products",
                type: "TEXT",
                nullable: true);

            // The index is not unique, so two products in one tenant may share a code. With
            // tenant_id leading, lookups by tenant alone can also use it.
            migrationBuilder.CreateIndex(
                name: "ix_products_tenant_id_scale_item_code",
                table: "products",
                columns: new[] { "tenant_id", "scale_item_code" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it references scale_item_code, which is removed
            // further down.
            migrationBuilder.DropIndex(
                name: "ix_products_tenant_id_scale_item_code",
                table: "products");

            migrationBuilder.DropColumn(
                name: "scale_labels_json",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "scale_labels_version",
                table: "store_settings");

            // Rolling back discards any measurement data stored in these sale_lines columns; Up
            // restores the columns but not their values.
            migrationBuilder.DropColumn(
                name: "measure_amount",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "measure_device",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "measure_raw",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "measure_reason",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "measure_source",
                table: "sale_lines");

            migrationBuilder.DropColumn(
                name: "scale_item_code",
                table: "products");
        }
    }
}
