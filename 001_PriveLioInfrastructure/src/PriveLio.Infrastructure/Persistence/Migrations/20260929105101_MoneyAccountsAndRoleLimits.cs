/*
 * Rolls back the MoneyAccountsAndRoleLimits migration's schema changes on the database. Down drops
 * the money_accounts and role_settings tables, then removes the money-account id and name columns
 * from sale, purchase, party-payment and cash-movement tables, and parent_code from accounts.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    public partial class MoneyAccountsAndRoleLimits : Migration
    {
        /// <summary>
        /// EF Core runs Down when the database is migrated back past this migration, and any values
        /// stored in these tables and columns are deleted.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "money_accounts");

            migrationBuilder.DropTable(
                name: "role_settings");

            // Each affected table loses its id column and its name column as a pair.
            migrationBuilder.DropColumn(
                name: "refund_money_account_id",
                table: "sale_returns");

            migrationBuilder.DropColumn(
                name: "refund_money_account_name",
                table: "sale_returns");

            migrationBuilder.DropColumn(
                name: "money_account_id",
                table: "sale_payments");

            migrationBuilder.DropColumn(
                name: "money_account_name",
                table: "sale_payments");

            migrationBuilder.DropColumn(
                name: "paid_money_account_id",
                table: "purchase_receipts");

            migrationBuilder.DropColumn(
                name: "paid_money_account_name",
                table: "purchase_receipts");

            migrationBuilder.DropColumn(
                name: "money_account_id",
                table: "party_payments");

            migrationBuilder.DropColumn(
                name: "money_account_name",
                table: "party_payments");

            // cash_movements is the only table with two pairs: money_account and to_money_account.
            migrationBuilder.DropColumn(
                name: "money_account_id",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "money_account_name",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "to_money_account_id",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "to_money_account_name",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "parent_code",
                table: "accounts");
        }
    }
}
