/*
 * Reverts a schema change through the Down step of an EF Core migration. It drops the
 * customer_groups, late_payment_charges and sms_reminders tables, then the index on
 * customers.group_id, then the late-charge and SMS settings columns from store_settings, and
 * finally the group_id and no_sms columns from customers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations;

public partial class KhataGroupsLateChargesSms : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table deletes all of its rows, so running this step loses that data and
        // re-applying the schema will not bring it back.
        migrationBuilder.DropTable(
            name: "customer_groups");

        migrationBuilder.DropTable(
            name: "late_payment_charges");

        migrationBuilder.DropTable(
            name: "sms_reminders");

        // The index is built on customers.group_id, so it is dropped here, before that column is
        // dropped further down; keep this order if the steps are rearranged.
        migrationBuilder.DropIndex(
            name: "ix_customers_group_id",
            table: "customers");

        // Values stored in these store_settings columns are lost; if the columns are added again,
        // they start from their defaults.
        migrationBuilder.DropColumn(
            name: "late_charge_after_days",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charge_cap_per_bill",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charge_every_days",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charge_kind",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charge_value",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charges_on",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "late_charges_version",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_api_key_hint",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_api_key_protected",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_min_days_between",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_reminders_version",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_sender_id",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_template_id",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_var_amount",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_var_days",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_var_name",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "sms_var_shop",
            table: "store_settings");

        // This drop comes only after ix_customers_group_id has been removed above.
        migrationBuilder.DropColumn(
            name: "group_id",
            table: "customers");

        migrationBuilder.DropColumn(
            name: "no_sms",
            table: "customers");
    }
}
