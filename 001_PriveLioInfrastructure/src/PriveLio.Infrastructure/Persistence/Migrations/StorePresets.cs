/*
 * Adds three non-null columns to the store_settings table, and removes them again when rolled
 * back. The migration runner calls Up to apply the change and Down to undo it, and each method
 * names the same three columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

namespace PriveLio.Infrastructure.Persistence.Migrations;

[DbContext(typeof(StoreDbContext))]
[Migration("20260928203250_StorePresets")]
public partial class StorePresets : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each added column is non-null, so its default fills every existing row; here existing
        // stores get "general_store".
        migrationBuilder.AddColumn<string>(
            name: "preset",
            table: "store_settings",
            type: "TEXT",
            nullable: false,
            defaultValue: "general_store");

        migrationBuilder.AddColumn<int>(
            name: "preset_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // The bool is stored as an INTEGER column, so the default true is written as 1 in existing
        // rows.
        migrationBuilder.AddColumn<bool>(
            name: "show_all_features",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back drops the columns, and any values stored in them are lost.
        migrationBuilder.DropColumn(
            name: "preset",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "preset_version",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "show_all_features",
            table: "store_settings");
    }
}
