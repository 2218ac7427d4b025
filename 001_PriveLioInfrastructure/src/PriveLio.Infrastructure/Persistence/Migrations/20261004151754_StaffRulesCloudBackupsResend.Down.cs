/*
 * Reverses the StaffRulesCloudBackupsResend schema change when Entity Framework Core rolls the
 * database back past this migration. It drops three whole tables, then removes columns from
 * store_settings and staff. The steps run in the order written, inside one Down call, and none of
 * them saves data first.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

public partial class StaffRulesCloudBackupsResend : Migration
{
    /// <summary>
    /// Entity Framework Core runs this only when reverting, for example when a database update
    /// targets an earlier migration. Each drop destroys stored data. Applying the migration again
    /// rebuilds the structure but not the rows or column values removed here.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the whole table removes every row in it along with its indexes and keys.
        // Nothing here copies those rows elsewhere first.
        migrationBuilder.DropTable(name: "cloud_backup_uploads");

        migrationBuilder.DropTable(name: "staff_credential_history");

        migrationBuilder.DropTable(name: "staff_pc_rules");

        // Every drop from here through resend_until_sequence targets store_settings. Any values
        // held in those columns are lost for every store row.
        migrationBuilder.DropColumn(
            name: "backup_cloud_copy",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "backup_cloud_keep_count",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "backup_cloud_keep_days",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "backup_times",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "cloud_backup_quota_bytes",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "cloud_backup_used_bytes",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "password_history_count",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "pin_history_count",
            table: "store_settings");

        // The resend_ columns are removed one after another. Any values held in them are discarded
        // together.
        migrationBuilder.DropColumn(
            name: "resend_accepted",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_conflicts",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_finished_at_utc",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_id",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_known",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_last_batch_at_utc",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_next_sequence",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_note",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_outcome",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_sent",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_started_at_utc",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_started_by",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_stop_requested",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_total",
            table: "store_settings");

        migrationBuilder.DropColumn(
            name: "resend_until_sequence",
            table: "store_settings");

        // The last two drops switch to the staff table. Whatever was stored per staff member in
        // these columns is gone after rollback.
        migrationBuilder.DropColumn(
            name: "must_change_password",
            table: "staff");

        migrationBuilder.DropColumn(
            name: "only_allowed_pcs",
            table: "staff");
    }
}
