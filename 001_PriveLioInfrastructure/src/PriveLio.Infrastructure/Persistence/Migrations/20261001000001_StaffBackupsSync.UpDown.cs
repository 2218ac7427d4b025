/*
 * Extends the store database schema with thirty-three new columns: thirty on store_settings, one
 * on staff and two on devices. Up adds each column in turn with its storage type, nullability and,
 * for required columns, a default that fills every row already in the table. Down drops the same
 * thirty-three columns in the same order, returning the schema to its earlier shape. The two
 * methods share no state but must stay in step, because a column added in Up without a matching
 * drop in Down would survive a rollback. Booleans and whole numbers are stored as INTEGER, while
 * dates and strings are stored as TEXT.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <summary>
/// The access / backup / sync / screen settings, the staff password-rule columns, and the
/// device till-vs-back-office columns — one migration.
///
/// STORE settings (<c>store_settings</c>):
///  * the PIN / lockout policy and its version column <c>sign_in_policy_version</c>,
///  * the store sync toggle <c>sync_paused</c>, its stamp and who paused it, plus
///    <c>sync_settings_version</c>,
///  * the backup settings + status, versioned by <c>backup_settings_version</c>,
///  * <c>password_min_length</c> (default <c>8</c>) and <c>password_letters_and_digits</c>
///    (default off), plus the password expiry settings,
///  * <c>display_version</c>, <c>pc_access_version</c> and <c>urdu_names_on_screens</c>
///    (default <c>till</c>).
///
/// STAFF: <c>password_changed_at_utc</c>.
///
/// DEVICES:
///  * <c>pc_use</c> — how the device is used: <c>till_and_office</c> (default, so every
///    existing row behaves exactly as before),
///  * <c>sign_in_roles</c> — what may sign in here.
/// </summary>
[DbContext(typeof(StoreDbContext))]
[Migration("20261001000001_StaffBackupsSync")]
public partial class StaffBackupsSync : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so every existing store_settings row gets null here. The same
        // holds for each nullable column below, which the code must treat as unset until something
        // writes it.
        migrationBuilder.AddColumn<string>(
            name: "backup_copy_to",
            table: "store_settings",
            type: "TEXT",
            maxLength: 260,
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "backup_daily_at_minutes",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "backup_keep_count",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "backup_keep_days",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        // A required column needs a default so rows already in the table can be filled. Here false
        // is stored as 0 in this INTEGER column.
        migrationBuilder.AddColumn<bool>(
            name: "backup_on_shift_close",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Existing rows start at version 1. The display, pc access, sign-in policy and sync
        // settings version columns below use the same starting value of 1.
        migrationBuilder.AddColumn<int>(
            name: "backup_settings_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // Required rather than nullable, so existing rows get 2 instead of null.
        migrationBuilder.AddColumn<int>(
            name: "backup_warn_after_days",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 2);

        migrationBuilder.AddColumn<DateTime>(
            name: "cloud_unpaired_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "display_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // Declared as long, so it can hold values beyond the 32-bit int range, yet it lands in the
        // same INTEGER storage type as the int columns.
        migrationBuilder.AddColumn<long>(
            name: "last_backup_bytes",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "last_backup_copied_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "last_backup_copy_error",
            table: "store_settings",
            type: "TEXT",
            maxLength: 400,
            nullable: true);

        // A nullable bool, so the column can hold null, 0 (false) or 1 (true), and existing rows
        // start at null. Code reading it has to handle the null case as well as true and false.
        migrationBuilder.AddColumn<bool>(
            name: "last_backup_verified",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "last_backup_verify_note",
            table: "store_settings",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "last_scheduled_backup_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        // Existing rows get a lockout duration of 5. The try count on the next column also
        // defaults to 5.
        migrationBuilder.AddColumn<int>(
            name: "lockout_minutes",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 5);

        migrationBuilder.AddColumn<int>(
            name: "lockout_tries",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 5);

        migrationBuilder.AddColumn<int>(
            name: "password_expiry_days",
            table: "store_settings",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "password_expiry_from_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        // Off (0) on existing rows, matching the other false-defaulted flags in this method.
        migrationBuilder.AddColumn<bool>(
            name: "password_letters_and_digits",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Existing rows get a minimum password length of 8, while the PIN minimum further down
        // defaults to 4.
        migrationBuilder.AddColumn<int>(
            name: "password_min_length",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 8);

        migrationBuilder.AddColumn<int>(
            name: "pc_access_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        migrationBuilder.AddColumn<int>(
            name: "pin_min_length",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 4);

        // This is the only bool column here whose default is true, so existing stores have it
        // switched on (1) as soon as Up runs.
        migrationBuilder.AddColumn<bool>(
            name: "pin_refuse_obvious",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<int>(
            name: "sign_in_policy_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // Existing rows start unpaused (0). The timestamp and name columns that follow are
        // nullable and start as null, so a paused flag can exist without either of them being set.
        migrationBuilder.AddColumn<bool>(
            name: "sync_paused",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<DateTime>(
            name: "sync_paused_at_utc",
            table: "store_settings",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "sync_paused_by",
            table: "store_settings",
            type: "TEXT",
            maxLength: 120,
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "sync_settings_version",
            table: "store_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // The only text column on store_settings with a default. The default "till" is 4
        // characters, well inside the declared maximum of 12.
        migrationBuilder.AddColumn<string>(
            name: "urdu_names_on_screens",
            table: "store_settings",
            type: "TEXT",
            maxLength: 12,
            nullable: false,
            defaultValue: "till");

        // The only change to the staff table. It is nullable, so staff rows already present have
        // null here until a value is written.
        migrationBuilder.AddColumn<DateTime>(
            name: "password_changed_at_utc",
            table: "staff",
            type: "TEXT",
            nullable: true);

        // Existing devices are filled with "till_and_office", which is 15 characters against a
        // declared maximum of 20. Any longer value the code stores must still fit that limit.
        migrationBuilder.AddColumn<string>(
            name: "pc_use",
            table: "devices",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "till_and_office");

        // Nullable with no default, so devices already in the table have null here.
        migrationBuilder.AddColumn<string>(
            name: "sign_in_roles",
            table: "devices",
            type: "TEXT",
            maxLength: 80,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops run in the same order the columns were added in Up. Any values written to these
        // columns are lost when Down runs, since nothing copies them elsewhere first.
        migrationBuilder.DropColumn(name: "backup_copy_to", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_daily_at_minutes", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_keep_count", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_keep_days", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_on_shift_close", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_settings_version", table: "store_settings");
        migrationBuilder.DropColumn(name: "backup_warn_after_days", table: "store_settings");
        migrationBuilder.DropColumn(name: "cloud_unpaired_at_utc", table: "store_settings");
        migrationBuilder.DropColumn(name: "display_version", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_backup_bytes", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_backup_copied_at_utc", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_backup_copy_error", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_backup_verified", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_backup_verify_note", table: "store_settings");
        migrationBuilder.DropColumn(name: "last_scheduled_backup_at_utc", table: "store_settings");
        migrationBuilder.DropColumn(name: "lockout_minutes", table: "store_settings");
        migrationBuilder.DropColumn(name: "lockout_tries", table: "store_settings");
        // Both password expiry columns go together, matching their paired add in Up.
        migrationBuilder.DropColumn(name: "password_expiry_days", table: "store_settings");
        migrationBuilder.DropColumn(name: "password_expiry_from_utc", table: "store_settings");
        migrationBuilder.DropColumn(name: "password_letters_and_digits", table: "store_settings");
        migrationBuilder.DropColumn(name: "password_min_length", table: "store_settings");
        migrationBuilder.DropColumn(name: "pc_access_version", table: "store_settings");
        migrationBuilder.DropColumn(name: "pin_min_length", table: "store_settings");
        migrationBuilder.DropColumn(name: "pin_refuse_obvious", table: "store_settings");
        migrationBuilder.DropColumn(name: "sign_in_policy_version", table: "store_settings");
        // The sync pause flag and its timestamp, name and version columns are dropped as a group,
        // as they were added.
        migrationBuilder.DropColumn(name: "sync_paused", table: "store_settings");
        migrationBuilder.DropColumn(name: "sync_paused_at_utc", table: "store_settings");
        migrationBuilder.DropColumn(name: "sync_paused_by", table: "store_settings");
        migrationBuilder.DropColumn(name: "sync_settings_version", table: "store_settings");
        migrationBuilder.DropColumn(name: "urdu_names_on_screens", table: "store_settings");
        // The staff and devices drops close out Down. When a column is added to or removed from
        // Up, this list needs the same change so that a rollback still mirrors it.
        migrationBuilder.DropColumn(name: "password_changed_at_utc", table: "staff");
        migrationBuilder.DropColumn(name: "pc_use", table: "devices");
        migrationBuilder.DropColumn(name: "sign_in_roles", table: "devices");
    }
}
