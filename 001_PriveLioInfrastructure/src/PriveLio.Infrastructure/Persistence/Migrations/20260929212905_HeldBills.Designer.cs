using System;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

#pragma warning disable CA1502
namespace PriveLio.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(StoreDbContext))]
    [Migration("20260929212905_HeldBills")]
    public partial class HeldBills : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "held_bills_discard_after_hours",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "held_bills_max_per_counter",
                table: "store_settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "held_bills_note",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "optional");

            migrationBuilder.AddColumn<string>(
                name: "held_bills_policy",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "keep");

            migrationBuilder.AddColumn<string>(
                name: "held_bills_seen_by",
                table: "store_settings",
                type: "TEXT",
                nullable: false,
                defaultValue: "this_counter");

            migrationBuilder.AddColumn<int>(
                name: "held_bills_version",
                table: "store_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.CreateTable(
                name: "held_bills",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    held_by_user_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    label = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    token_number = table.Column<int>(type: "INTEGER", nullable: true),
                    customer_name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    customer_phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    cart_json = table.Column<string>(type: "TEXT", nullable: false),
                    item_count = table.Column<int>(type: "INTEGER", nullable: false),
                    total_minor = table.Column<long>(type: "INTEGER", nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    held_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    held_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    is_locked = table.Column<bool>(type: "INTEGER", nullable: false),
                    locked_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    locked_by_counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    resumed_by_user_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    resumed_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    resumed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    expires_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    discarded_by_user_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    discard_reason = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    discarded_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    discarded_on = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    completed_sale_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_reference = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    note = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    device_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_held_bills", x => x.id);
                    table.ForeignKey(
                        name: "FK_held_bills_counters_counter_id",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_held_bills_branch_id_status",
                table: "held_bills",
                columns: new[] { "branch_id", "status" });

            migrationBuilder.CreateIndex(
                name: "ix_held_bills_counter_id",
                table: "held_bills",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_held_bills_discarded_on",
                table: "held_bills",
                column: "discarded_on");
        }
    }
}
#pragma warning restore CA1502
