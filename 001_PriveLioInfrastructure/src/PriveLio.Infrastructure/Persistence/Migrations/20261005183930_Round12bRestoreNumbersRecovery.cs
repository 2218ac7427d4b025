/*
 * Extends the schema for restore and recovery tracking. It adds recovery and restore columns to
 * store_settings, a recovered_at_utc marker to outbox_events, and a new recovery_items table with
 * an index on event_id and one on sequence. Up runs these steps in the order written, so the
 * columns exist before the new table and its indexes are built. Each added column is either
 * nullable or given a default, so rows already in the tables stay valid when the column appears.
 */
namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::PriveLio.Infrastructure.Persistence.StoreDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261005183930_Round12bRestoreNumbersRecovery")]
public partial class Round12bRestoreNumbersRecovery : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // This column is non-nullable with a default of 0L, so each existing settings row gets
        // sequence 0 instead of breaking the NOT NULL rule when the column is added.
        migrationBuilder.AddColumn<long>(
            name: "recovered_through_sequence",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // This column, like recovery_listed below, is typed int with a default of 0, unlike the
        // bool restore_finish_pending. It can therefore hold values other than 0 and 1.
        migrationBuilder.AddColumn<int>(
            name: "recovery_applied",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Nullable text capped at 120 characters, the same cap used for restore_finished_by and
        // recovery_items.applied_by. Existing rows get null.
        migrationBuilder.AddColumn<string>(
            name: "recovery_by",
            table: "store_settings",
            type: "TEXT",
            maxLength: 120,
            nullable: true);

        // The DateTime value is held in a TEXT column. It is null on existing rows, so readers
        // must handle the unset case.
        migrationBuilder.AddColumn<global::System.DateTime>(
            name: "recovery_finished_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "recovery_listed",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "recovery_note",
            table: "store_settings",
            type: "TEXT",
            maxLength: 600,
            nullable: true);

        migrationBuilder.AddColumn<global::System.DateTime>(
            name: "recovery_started_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        // Capped at 10 characters, the same limit as restore_finished_how, so every state value
        // written here must fit in 10 characters.
        migrationBuilder.AddColumn<string>(
            name: "recovery_state",
            table: "store_settings",
            type: "TEXT",
            maxLength: 10,
            nullable: true);

        // This bool is stored as INTEGER and defaults to false, so no existing store row starts
        // out marked as pending.
        migrationBuilder.AddColumn<bool>(
            name: "restore_finish_pending",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<global::System.DateTime>(
            name: "restore_finished_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "restore_finished_by",
            table: "store_settings",
            type: "TEXT",
            maxLength: 120,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "restore_finished_how",
            table: "store_settings",
            type: "TEXT",
            maxLength: 10,
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "restore_mark",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Added to outbox_events as nullable, so events already in the outbox start with no
        // recovery time.
        migrationBuilder.AddColumn<global::System.DateTime>(
            name: "recovered_at_utc",
            table: "outbox_events",
            type: "TEXT",
            nullable: true);

        // Holds one row per recovered event, with its event_id, sequence, type, clerk, business
        // date, who and device, plus the time it was recovered. applied_at_utc and applied_by stay
        // null until the item is applied.
        migrationBuilder.CreateTable(
            name: "recovery_items",
            columns: table => new
            {
                id = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                event_id = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                sequence = table.Column<long>(type: "INTEGER", nullable: false),
                event_type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                clerk_id = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                business_date = table.Column<global::System.DateOnly>(type: "TEXT", nullable: true),
                occurred_at_utc = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                who = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                device = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                recovered_at_utc = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                applied_at_utc = table.Column<global::System.DateTime>(type: "TEXT", nullable: true),
                applied_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_recovery_items", x => x.id));

        // This index is unique, so an event_id can be recorded only once. Inserting a second item
        // for the same event fails with a constraint error.
        migrationBuilder.CreateIndex(
            name: "ix_recovery_items_event_id",
            table: "recovery_items",
            column: "event_id",
            unique: true);

        // This index is not unique, so two recovery items may share the same sequence value.
        migrationBuilder.CreateIndex(
            name: "ix_recovery_items_sequence",
            table: "recovery_items",
            column: "sequence");
    }
}
