/*
 * Adds the bill and return numbering columns in Up: eight on store_settings and two on
 * number_series. It then backfills number_series.format for existing sale and return counter
 * series. The UPDATE statements run last because they write the format column, which must already
 * exist. Down drops the same ten columns, so the values in them are lost, and reapplying Up
 * restores only the defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;
using System;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Parametric bill &amp; return numbering:
    ///
    /// - <c>StoreSettings</c>: add the numbering policy (pattern / digits / restart /
    ///   scope) and the sequence-identity + carry columns
    ///   (<c>bill_numbers_version</c>, <c>number_carry</c>,
    ///   <c>number_carry_through</c>).
    /// - <c>NumberSeries</c>: add the per-series <c>format</c>/<c>period</c>
    ///   columns and give every existing counter series the default sale /
    ///   return format.
    /// </summary>
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929171433_BillNumbering")]
    public partial class BillNumbering : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable columns get a default so that rows already in store_settings receive a
            // value when the column is added; here every existing store starts at 6.
            migrationBuilder.AddColumn<int>(
                name: "bill_number_digits",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 6);

            // This default text, followed by "|never" to match the restart default, is the same
            // value that the first UPDATE below writes into number_series.format for sale series.
            migrationBuilder.AddColumn<string>(
                name: "bill_number_pattern",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "{branch}-{counter}-S{seq}");

            migrationBuilder.AddColumn<string>(
                name: "bill_number_restart",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "never");

            migrationBuilder.AddColumn<string>(
                name: "bill_number_scope",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "counter");

            // Existing store_settings rows all start with version 1.
            migrationBuilder.AddColumn<int>(
                name: "bill_numbers_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Stored as INTEGER with a long default of 0, so every existing row begins with a
            // carry of zero.
            migrationBuilder.AddColumn<long>(
                name: "number_carry",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // A nullable DateOnly column stored as TEXT; existing rows get null here rather than a
            // default date.
            migrationBuilder.AddColumn<System.DateOnly>(
                name: "number_carry_through",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            // Like the sale pattern, this default, followed by "|never", is what the second UPDATE
            // writes for return series.
            migrationBuilder.AddColumn<string>(
                name: "return_number_pattern",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "{branch}-{counter}-R{seq}");

            // Nullable so that existing rows can be added without a value. Only rows matched by
            // the UPDATE statements below are filled; the rest stay null.
            migrationBuilder.AddColumn<string>(
                name: "format",
                table: "number_series",
                type: "TEXT",
                nullable: true);

            // Non-nullable with an empty-string default, so every existing series row gets "" for
            // period.
            migrationBuilder.AddColumn<string>(
                name: "period",
                table: "number_series",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Existing counter series get the default format. The encoded format
            // carries the restart setting after the '|'.
            migrationBuilder.Sql(
                "UPDATE number_series SET format = '{branch}-{counter}-S{seq}|never' " +
                "WHERE document_type = 'sale' AND counter_id IS NOT NULL;",
                suppressTransaction: false);

            // Series whose counter_id is null, or whose document_type is neither 'sale' nor
            // 'return', are left with a null format.
            migrationBuilder.Sql(
                "UPDATE number_series SET format = '{branch}-{counter}-R{seq}|never' " +
                "WHERE document_type = 'return' AND counter_id IS NOT NULL;",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The columns are dropped in the order they were added. The backfilled format values
            // need no separate undo, because dropping the format column removes them.
            migrationBuilder.DropColumn(name: "bill_number_digits", table: "store_settings");

            migrationBuilder.DropColumn(name: "bill_number_pattern", table: "store_settings");

            migrationBuilder.DropColumn(name: "bill_number_restart", table: "store_settings");

            migrationBuilder.DropColumn(name: "bill_number_scope", table: "store_settings");

            migrationBuilder.DropColumn(name: "bill_numbers_version", table: "store_settings");

            migrationBuilder.DropColumn(name: "number_carry", table: "store_settings");

            migrationBuilder.DropColumn(name: "number_carry_through", table: "store_settings");

            migrationBuilder.DropColumn(name: "return_number_pattern", table: "store_settings");

            migrationBuilder.DropColumn(name: "format", table: "number_series");

            migrationBuilder.DropColumn(name: "period", table: "number_series");
        }
    }
}
