/*
 * Adds fifteen columns across the store_settings, sales, products and customer_orders tables when
 * the migration is applied, and drops the same fifteen when it is rolled back. The DbContext and
 * Migration attributes bind it to StoreDbContext, and EF Core orders migrations by the id string,
 * so it runs after every migration with an earlier id. Up and Down change columns only and copy no
 * data, so rolling back discards whatever the new columns held.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261005005259_QuickAddSyncScheduleProducts")]
    public partial class QuickAddSyncScheduleProducts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing store_settings row gets null here and in
            // the next column; code reading these must handle a missing value.
            migrationBuilder.AddColumn<long>(
                name: "item_default_restock_loose_qty",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "item_default_restock_qty",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // The bool maps to an INTEGER column, and because the column is non-null, rows already
            // in the table receive the defaultValue false.
            migrationBuilder.AddColumn<bool>(
                name: "prices_include_tax",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Non-null, so existing rows get 540 here and 1260 in the next column; counted as
            // minutes, 540 is 9 hours and 1260 is 21 hours.
            migrationBuilder.AddColumn<int>(
                name: "sync_pause_from_minute",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 540);

            migrationBuilder.AddColumn<int>(
                name: "sync_pause_to_minute",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1260);

            // The DateTime is stored as TEXT, and existing rows start with null.
            migrationBuilder.AddColumn<DateTime>(
                name: "sync_resumed_until_utc",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "sync_schedule_on",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows start at 1 rather than at the int default of 0.
            migrationBuilder.AddColumn<int>(
                name: "tax_prices_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Same column name as in store_settings and customer_orders, but each table keeps its
            // own flag; existing sales rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "prices_include_tax",
                table: "sales",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<long>(
                name: "restock_qty",
                table: "products",
                type: "INTEGER",
                nullable: true);

            // The maxLength values here and on the two later string columns (200 and 16) are
            // recorded in the migration; all five products columns are nullable, so existing
            // products get null in each.
            migrationBuilder.AddColumn<string>(
                name: "till_barcode",
                table: "products",
                type: "TEXT",
                maxLength: 48,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "till_barcode_at_utc",
                table: "products",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "till_barcode_by",
                table: "products",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "till_barcode_unit",
                table: "products",
                type: "TEXT",
                maxLength: 16,
                nullable: true);

            // Existing customer_orders rows get false, matching the sales and store_settings
            // columns of the same name.
            migrationBuilder.AddColumn<bool>(
                name: "prices_include_tax",
                table: "customer_orders",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops each column that Up added, in the same order; the columns do not depend on one
            // another, so the order is not required, but their stored values are lost.
            migrationBuilder.DropColumn(
                name: "item_default_restock_loose_qty",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "item_default_restock_qty",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "prices_include_tax",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sync_pause_from_minute",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sync_pause_to_minute",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sync_resumed_until_utc",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sync_schedule_on",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "tax_prices_version",
                table: "store_settings");

            // prices_include_tax is dropped once per table, naming sales, store_settings and
            // customer_orders separately.
            migrationBuilder.DropColumn(
                name: "prices_include_tax",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "restock_qty",
                table: "products");

            migrationBuilder.DropColumn(
                name: "till_barcode",
                table: "products");

            migrationBuilder.DropColumn(
                name: "till_barcode_at_utc",
                table: "products");

            migrationBuilder.DropColumn(
                name: "till_barcode_by",
                table: "products");

            migrationBuilder.DropColumn(
                name: "till_barcode_unit",
                table: "products");

            // Last of the fifteen drops; after it the four tables no longer hold any column that
            // Up added.
            migrationBuilder.DropColumn(
                name: "prices_include_tax",
                table: "customer_orders");
        }
    }
}
