/*
 * Rolls back this EF Core migration's schema change when the database is migrated to an earlier
 * point, by removing a table and fifteen columns through the builder. The recovery_items table
 * goes first, then thirteen columns from store_settings, then one from outbox_events; each call
 * becomes a separate schema operation in the rollback script.
 */
#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Round12bRestoreNumbersRecovery : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored recovery item row, so rolling back cannot be
            // undone without a backup.
            migrationBuilder.DropTable(
                name: "recovery_items");

            // Each store_settings column removed here loses its stored value for every row,
            // including any recovery or restore progress held there.
            migrationBuilder.DropColumn(
                name: "recovered_through_sequence",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_applied",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_by",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_finished_at_utc",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_listed",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_note",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_started_at_utc",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "recovery_state",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "restore_finish_pending",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "restore_finished_at_utc",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "restore_finished_by",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "restore_finished_how",
                table: "store_settings");

            migrationBuilder.DropColumn(
                name: "restore_mark",
                table: "store_settings");

            // The only column removed outside store_settings.
            migrationBuilder.DropColumn(
                name: "recovered_at_utc",
                table: "outbox_events");
        }
    }
}
