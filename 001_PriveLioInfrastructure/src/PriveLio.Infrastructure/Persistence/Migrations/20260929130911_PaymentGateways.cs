/*
 * Reverts the payment gateway schema changes when this migration is rolled back. It drops the
 * payment_intents table and an index on sale_payments, then removes gateway, refund and intent
 * columns from store_settings, sale_returns and sale_payments.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

namespace PriveLio.Infrastructure.Persistence.Migrations;

public partial class PaymentGateways : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("payment_intents");

        // The index goes before the sale_payments columns below, so if it covers one of them, the
        // column drop does not run against an existing index.
        migrationBuilder.DropIndex(name: "ux_sale_payments_one_per_payment_intent", table: "sale_payments");

        // Dropping these columns discards whatever gateway settings and protected secrets are
        // stored in them.
        migrationBuilder.DropColumn(name: "gateway_secrets_protected", table: "store_settings");
        migrationBuilder.DropColumn(name: "gateways_json", table: "store_settings");
        migrationBuilder.DropColumn(name: "gateways_version", table: "store_settings");
        migrationBuilder.DropColumn(name: "refund_gateway", table: "sale_returns");
        migrationBuilder.DropColumn(name: "refund_reference", table: "sale_returns");
        migrationBuilder.DropColumn(name: "gateway_provider", table: "sale_payments");
        migrationBuilder.DropColumn(name: "payment_intent_id", table: "sale_payments");
    }
}
