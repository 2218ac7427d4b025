/*
 * Extends the store_settings table with settings for alerts, cash counting, sales limits, payments
 * and receipts, and adds a nullable balance column to sales. Up adds sixteen columns, fifteen on
 * store_settings and one on sales. Each non-nullable column gets a default, so rows already in a
 * table receive a value when the column appears. Down drops the same sixteen columns, so a
 * rollback discards whatever was stored in them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929030338_ShopSettings")]
    public partial class ShopSettings : Migration
    {
        /// <summary>
        /// Boolean settings use an INTEGER store type. Their default of true or false becomes the
        /// value of every existing store_settings row, so current stores start with those flags
        /// already set.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "alert_low_stock",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "alert_near_expiry",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Existing rows get 30 here. Because the column is non-nullable, leaving out the
            // default would give no value for rows that already exist.
            migrationBuilder.AddColumn<int>(
                name: "alert_near_expiry_days",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);

            migrationBuilder.AddColumn<bool>(
                name: "alert_over_credit_limit",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Each settings group gets its own integer version column, here and in the cash,
            // payments and sales groups below. All of them start at 1 for existing rows.
            migrationBuilder.AddColumn<int>(
                name: "alerts_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<bool>(
                name: "blind_close",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<int>(
                name: "cash_settings_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<bool>(
                name: "count_by_denomination",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // This is a long column with a non-nullable default of 1000L, so every existing row
            // holds exactly 1000 after Up. Code that reads it must use the same scale.
            migrationBuilder.AddColumn<long>(
                name: "max_discount_percent",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1000L);

            // This column is nullable with a null default, so existing rows have no opening float
            // until one is set. Readers must handle null instead of assuming zero.
            migrationBuilder.AddColumn<long>(
                name: "opening_float_default",
                table: "store_settings",
                type: "INTEGER",
                nullable: true,
                defaultValue: null);

            migrationBuilder.AddColumn<int>(
                name: "payments_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // The return policy text is nullable, so existing rows leave it empty rather than
            // holding a placeholder string.
            migrationBuilder.AddColumn<string>(
                name: "receipt_return_policy",
                table: "store_settings",
                type: "TEXT",
                nullable: true,
                defaultValue: null);

            migrationBuilder.AddColumn<bool>(
                name: "receipt_show_customer_balance",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "sales_settings_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // The column is non-nullable TEXT defaulting to "[]", so every existing row holds an
            // empty JSON array. Anything parsing it gets an empty collection instead of a null.
            migrationBuilder.AddColumn<string>(
                name: "tenders_json",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // This is the only change outside store_settings. It is nullable, so sales recorded
            // before this migration keep null instead of a made-up balance.
            migrationBuilder.AddColumn<long>(
                name: "customer_balance_after",
                table: "sales",
                type: "INTEGER",
                nullable: true,
                defaultValue: null);
        }

        /// <summary>
        /// Drops every column that Up added, in the same order, and the values in them are lost.
        /// The sales column is dropped last, separately from the store_settings group.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "alert_low_stock",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "alert_near_expiry",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "alert_near_expiry_days",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "alert_over_credit_limit",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "alerts_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "blind_close",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "cash_settings_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "count_by_denomination",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "max_discount_percent",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "opening_float_default",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "payments_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_return_policy",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "receipt_show_customer_balance",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "sales_settings_version",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "tenders_json",
                table: "store_settings");

            // Drops customer_balance_after from sales, undoing the single column that Up added to
            // that table.
            migrationBuilder.DropColumn(
                name: "customer_balance_after",
                table: "sales");
        }
    }
}
