/*
 * Changes the database schema through Entity Framework Core for StoreDbContext. Up adds 23 columns
 * to store_settings and two boolean columns to staff, then creates three tables and four indexes.
 * The new columns cover backup times, a cloud copy with retention and byte counters, credential
 * history counts, and the progress of a resend run. Down reverses this by dropping the three
 * tables, which takes their indexes with them, and then the 25 added columns. Up and Down must
 * stay mirror images, because any column added in Up but left out of Down survives a rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261004151754_StaffRulesCloudBackupsResend")]
    public partial class StaffRulesCloudBackupsResend : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with default false, so each existing store_settings row
            // gets false (0, since bools are stored as INTEGER) when it is added. The other
            // non-nullable additions below rely on the same pattern to keep existing rows valid.
            migrationBuilder.AddColumn<bool>(
                name: "backup_cloud_copy",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows receive 7 rather than 0, and later inserts that omit the column also
            // get 7 from the column default.
            migrationBuilder.AddColumn<int>(
                name: "backup_cloud_keep_count",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 7);

            // This column is nullable with no default, so existing rows read NULL here. By
            // contrast, keep_count above is never NULL.
            migrationBuilder.AddColumn<int>(
                name: "backup_cloud_keep_days",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // The text is capped at 40 characters in the model, and existing rows start as NULL.
            migrationBuilder.AddColumn<string>(
                name: "backup_times",
                table: "store_settings",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // A long maps to INTEGER, the same as an int. Both byte counters start as NULL on
            // existing rows, so code reading them has to handle NULL apart from 0.
            migrationBuilder.AddColumn<long>(
                name: "cloud_backup_quota_bytes",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "cloud_backup_used_bytes",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            // Both history counts default to 0 for existing rows.
            migrationBuilder.AddColumn<int>(
                name: "password_history_count",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "pin_history_count",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The resend counters (accepted, conflicts, known, sent, total) are non-nullable ints
            // that start at 0. The resend timestamps, id, note, outcome and started_by all start
            // as NULL.
            migrationBuilder.AddColumn<int>(
                name: "resend_accepted",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "resend_conflicts",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // A DateTime is stored as TEXT, and so is the Guid below. Because the column is
            // nullable, a row without a finish time holds NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "resend_finished_at_utc",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            // This Guid is nullable, so existing rows have no resend id until one is written.
            migrationBuilder.AddColumn<Guid>(
                name: "resend_id",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "resend_known",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "resend_last_batch_at_utc",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            // The column is declared as long, so its default is written as 0L to match the CLR
            // type. resend_until_sequence below uses the same form, which means both sequence
            // bounds start equal at 0.
            migrationBuilder.AddColumn<long>(
                name: "resend_next_sequence",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // The note is capped at 600 characters, the same length as
            // cloud_backup_uploads.last_error.
            migrationBuilder.AddColumn<string>(
                name: "resend_note",
                table: "store_settings",
                type: "TEXT",
                maxLength: 600,
                nullable: true);

            // The outcome is capped at 12 characters, the same cap as cloud_backup_uploads.state.
            migrationBuilder.AddColumn<string>(
                name: "resend_outcome",
                table: "store_settings",
                type: "TEXT",
                maxLength: 12,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "resend_sent",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "resend_started_at_utc",
                table: "store_settings",
                type: "TEXT",
                nullable: true);

            // The value is capped at 120 characters and is NULL until a run records who started
            // it.
            migrationBuilder.AddColumn<string>(
                name: "resend_started_by",
                table: "store_settings",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // Existing rows get false, stored as 0 in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "resend_stop_requested",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "resend_total",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<long>(
                name: "resend_until_sequence",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Both staff flags default to false, so every existing staff row comes out with both
            // switched off.
            migrationBuilder.AddColumn<bool>(
                name: "must_change_password",
                table: "staff",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "only_allowed_pcs",
                table: "staff",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The table is keyed by a Guid id. Only upload_id, next_attempt_at_utc, last_error and
            // uploaded_at_utc are nullable. Inserts must therefore supply every other field,
            // including uploaded_bytes and attempt_count, because CreateTable gives them no
            // default. The sha256 column's 64-character cap fits a SHA-256 digest written as hex.
            migrationBuilder.CreateTable(
                name: "cloud_backup_uploads",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    file_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    source = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    size_bytes = table.Column<long>(type: "INTEGER", nullable: false),
                    sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    file_created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    state = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    upload_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    uploaded_bytes = table.Column<long>(type: "INTEGER", nullable: false),
                    attempt_count = table.Column<int>(type: "INTEGER", nullable: false),
                    next_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_error = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    uploaded_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is on id alone. The file_name index below is not unique, so
                    // the same file name can appear in more than one row.
                    table.PrimaryKey("PK_cloud_backup_uploads", x => x.id);
                });

            // Each row pairs a staff member with a hash of kind up to 10 characters and the time
            // it was replaced.
            migrationBuilder.CreateTable(
                name: "staff_credential_history",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    store_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    replaced_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The table is keyed by its own Guid id, not by staff_id, so one staff member
                    // can have many history rows.
                    table.PrimaryKey("PK_staff_credential_history", x => x.id);
                    // Deleting a staff row makes the database delete that member's history rows.
                    // store_id has no foreign key, so it is not checked against any table.
                    table.ForeignKey(
                        name: "FK_staff_credential_history_staff_staff_id",
                        column: x => x.staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row links a staff_id to a device_id and a day_of_week text of up to 8
            // characters.
            migrationBuilder.CreateTable(
                name: "staff_pc_rules",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    device_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    day_of_week = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared, so staff_id and device_id are plain
                    // columns that the database does not check against other tables. Deleting a
                    // staff row leaves these rows in place.
                    table.PrimaryKey("PK_staff_pc_rules", x => x.id);
                });

            // This index is non-unique and lets lookups by file_name avoid scanning the whole
            // table.
            migrationBuilder.CreateIndex(
                name: "ix_cloud_backup_uploads_file_name",
                table: "cloud_backup_uploads",
                column: "file_name");

            // This index on state supports finding uploads in a given state. Many rows can share
            // one state value.
            migrationBuilder.CreateIndex(
                name: "ix_cloud_backup_uploads_state",
                table: "cloud_backup_uploads",
                column: "state");

            // staff_id leads the column list, so the index serves filters on staff_id alone, on
            // staff_id plus kind, and ordering by replaced_at_utc within those. It also covers the
            // foreign-key column, so no separate staff_id index is created.
            migrationBuilder.CreateIndex(
                name: "ix_staff_credential_history_staff_id_kind_replaced_at_utc",
                table: "staff_credential_history",
                columns: new[] { "staff_id", "kind", "replaced_at_utc" });

            // Only device_id is indexed on staff_pc_rules. A query filtering by staff_id alone
            // cannot use this index.
            migrationBuilder.CreateIndex(
                name: "ix_staff_pc_rules_device_id",
                table: "staff_pc_rules",
                column: "device_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables are dropped first. Dropping a table also removes its indexes and the
            // cascade foreign key on staff_credential_history, so no DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "cloud_backup_uploads");

            migrationBuilder.DropTable(
                name: "staff_credential_history");

            migrationBuilder.DropTable(
                name: "staff_pc_rules");

            // Next come the 23 store_settings columns in alphabetical order, and the values they
            // hold are lost once they are dropped.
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

            // Last, the two staff flags are removed. The staff table itself is kept, because Up
            // only added columns to it.
            migrationBuilder.DropColumn(
                name: "must_change_password",
                table: "staff");

            migrationBuilder.DropColumn(
                name: "only_allowed_pcs",
                table: "staff");
        }
    }
}
