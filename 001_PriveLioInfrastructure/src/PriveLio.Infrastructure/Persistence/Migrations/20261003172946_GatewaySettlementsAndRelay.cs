/*
 * Reverses the gateway settlement migration by dropping three gateway tables, two indexes on
 * payment_intents, one column from store_settings and seven columns from payment_intents. Running
 * it permanently deletes the data those objects hold.
 */
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class GatewaySettlementsAndRelay : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the three tables deletes every stored notice, settlement and settlement line
        // with them.
        migrationBuilder.DropTable(
            name: "gateway_notices");

        migrationBuilder.DropTable(
            name: "gateway_settlement_lines");

        migrationBuilder.DropTable(
            name: "gateway_settlements");

        // Both payment_intents indexes are removed before any column drops, so
        // ix_payment_intents_settlement_id is gone before settlement_id is dropped at the end.
        migrationBuilder.DropIndex(
            name: "ix_payment_intents_provider_reference",
            table: "payment_intents");

        migrationBuilder.DropIndex(
            name: "ix_payment_intents_settlement_id",
            table: "payment_intents");

        // This is the only change to store_settings; every later drop targets payment_intents.
        migrationBuilder.DropColumn(
            name: "gateway_event_cursor",
            table: "store_settings");

        // Any refund and settlement values recorded on existing payment intents are lost once
        // these columns go.
        migrationBuilder.DropColumn(
            name: "gross_account_code",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "last_notice_at_utc",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "provider_refund_reference",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "provider_refunded_amount",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "settled_at_utc",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "settled_refund_amount",
            table: "payment_intents");

        migrationBuilder.DropColumn(
            name: "settlement_id",
            table: "payment_intents");
    }
}
