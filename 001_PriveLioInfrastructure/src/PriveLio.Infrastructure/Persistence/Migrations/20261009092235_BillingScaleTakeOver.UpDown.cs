/*
 * Adds four nullable columns to billing_scales that record when and by whom a scale's keys were
 * confirmed and when and by whom it was taken over, then backfills the two timestamps for existing
 * rows. Up adds the columns before running the UPDATE statements, because those statements write
 * into the new columns. Down drops the same four columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261009092235_BillingScaleTakeOver")]
    public class BillingScaleTakeOver : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Date-time values are stored in a TEXT column, and nullable so existing rows stay
            // valid before the backfill.
            migrationBuilder.AddColumn<DateTime>(
                name: "keys_confirmed_at_utc",
                table: "billing_scales",
                type: "TEXT",
                nullable: true);

            // The actor names are capped at 120 characters and no step fills them, so existing
            // rows keep null.
            migrationBuilder.AddColumn<string>(
                name: "keys_confirmed_by",
                table: "billing_scales",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "taken_over_at_utc",
                table: "billing_scales",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "taken_over_by",
                table: "billing_scales",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // Only active rows get a takeover time, copied from created_at_utc; inactive rows keep
            // null.
            migrationBuilder.Sql(
                "UPDATE billing_scales SET taken_over_at_utc = created_at_utc WHERE is_active = 1;");
            // Rows with a keys_sent_hash take keys_sent_at_utc as their confirmation time, or
            // created_at_utc when that is null.
            migrationBuilder.Sql(
                "UPDATE billing_scales SET keys_confirmed_at_utc = COALESCE(keys_sent_at_utc, created_at_utc) WHERE keys_sent_hash IS NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards the backfilled values too.
            migrationBuilder.DropColumn(
                name: "keys_confirmed_at_utc",
                table: "billing_scales");

            migrationBuilder.DropColumn(
                name: "keys_confirmed_by",
                table: "billing_scales");

            migrationBuilder.DropColumn(
                name: "taken_over_at_utc",
                table: "billing_scales");

            migrationBuilder.DropColumn(
                name: "taken_over_by",
                table: "billing_scales");
        }
    }
}
