using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <summary>The whole schema at once, generated from the model (dotnet ef, the design-time factory): the first
    /// commit's migrations could not build it. No target model is kept: SQLite creates these tables without one.</summary>
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261010000000_Baseline")]
    public partial class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "accounts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    type = table.Column<int>(type: "INTEGER", nullable: false),
                    is_system = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    parent_code = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_accounts", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "audit_entries",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    action = table.Column<string>(type: "TEXT", nullable: false),
                    at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    entity_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entity_type = table.Column<string>(type: "TEXT", nullable: false),
                    new_values_json = table.Column<string>(type: "TEXT", nullable: true),
                    old_values_json = table.Column<string>(type: "TEXT", nullable: true),
                    reason = table.Column<string>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_audit_entries", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "branch_transfers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    to_cloud_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    to_branch_code = table.Column<string>(type: "TEXT", nullable: false),
                    to_branch_name = table.Column<string>(type: "TEXT", nullable: false),
                    to_store_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: true),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    dispatched_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    value_total = table.Column<long>(type: "INTEGER", nullable: false),
                    received_value = table.Column<long>(type: "INTEGER", nullable: true),
                    receipt_number = table.Column<string>(type: "TEXT", nullable: true),
                    received_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    approved_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branch_transfers", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "branches",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    address = table.Column<string>(type: "TEXT", nullable: true),
                    city = table.Column<string>(type: "TEXT", nullable: true),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    phone = table.Column<string>(type: "TEXT", nullable: true),
                    slug = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branches", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "brands",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_brands", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "cash_movements",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    category = table.Column<string>(type: "TEXT", nullable: true),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    tender = table.Column<int>(type: "INTEGER", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", nullable: true),
                    to_money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    to_money_account_name = table.Column<string>(type: "TEXT", nullable: true),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    payee = table.Column<string>(type: "TEXT", nullable: true),
                    reference = table.Column<string>(type: "TEXT", nullable: true),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", nullable: true),
                    void_reason = table.Column<string>(type: "TEXT", nullable: true),
                    void_shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    approved_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    account_code = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_movements", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "cloud_announcements",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    body = table.Column<string>(type: "TEXT", nullable: true),
                    ends_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    severity = table.Column<string>(type: "TEXT", nullable: false),
                    starts_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    fetched_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    title = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cloud_announcements", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "cloud_backup_uploads",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    backup_created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    bytes = table.Column<long>(type: "INTEGER", nullable: false),
                    cloud_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    completed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    error = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    file_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    label = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    next_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    state = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    uploaded_bytes = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cloud_backup_uploads", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "command_records",
                columns: table => new
                {
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    command_type = table.Column<string>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    request_hash = table.Column<string>(type: "TEXT", nullable: false),
                    result_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    result_type = table.Column<string>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_command_records", x => x.command_id);
                });

            migrationBuilder.CreateTable(
                name: "counters",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    starting_tier = table.Column<int>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_counters", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "crash_reports",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    app = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    app_version = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    count = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    device_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    exception_type = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    fingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    first_seen_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    last_seen_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    os = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    problem_key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    runtime = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    sent_count = table.Column<int>(type: "INTEGER", nullable: false),
                    source = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    stack_trace = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                    sent_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    where = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_crash_reports", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "customer_groups",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    credit_days = table.Column<int>(type: "INTEGER", nullable: true),
                    credit_limit = table.Column<long>(type: "INTEGER", nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_groups", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "customer_orders",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_name = table.Column<string>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    prices_include_tax = table.Column<bool>(type: "INTEGER", nullable: false),
                    reserve_until = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_orders", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "devices",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    app_version = table.Column<string>(type: "TEXT", nullable: true),
                    certificate_confirmed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    certificate_fingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    enrolled_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    last_seen_address = table.Column<string>(type: "TEXT", nullable: true),
                    last_seen_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    pc_use = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    pin_sign_in = table.Column<bool>(type: "INTEGER", nullable: false),
                    revoked_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    sign_in_roles = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    token_hash = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_devices", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "expense_categories",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    account_code = table.Column<string>(type: "TEXT", nullable: false),
                    is_built_in = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_expense_categories", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "gateway_notices",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    provider = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    provider_event_id = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    merchant_reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    provider_intent_id = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    transaction_reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: true),
                    refund_reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    failure_code = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    occurred_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    received_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    fetched_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    detail = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    payment_intent_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    reported_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_gateway_notices", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "gateway_settlements",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    settlement_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    gross = table.Column<long>(type: "INTEGER", nullable: false),
                    fee = table.Column<long>(type: "INTEGER", nullable: false),
                    fee_tax = table.Column<long>(type: "INTEGER", nullable: false),
                    net = table.Column<long>(type: "INTEGER", nullable: false),
                    clearing = table.Column<long>(type: "INTEGER", nullable: false),
                    difference = table.Column<long>(type: "INTEGER", nullable: false),
                    difference_reason = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    provider = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    reference = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    file_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    money_account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    fee_category = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    fee_account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    notes = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    reversed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    reversed_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    reversal_reason = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_gateway_settlements", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "import_batches",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    content = table.Column<string>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    file_hash = table.Column<string>(type: "TEXT", nullable: false),
                    file_name = table.Column<string>(type: "TEXT", nullable: true),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    mapping_json = table.Column<string>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    options_json = table.Column<string>(type: "TEXT", nullable: false),
                    rows = table.Column<int>(type: "INTEGER", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    completed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created = table.Column<int>(type: "INTEGER", nullable: false),
                    skipped = table.Column<int>(type: "INTEGER", nullable: false),
                    failed = table.Column<int>(type: "INTEGER", nullable: false),
                    error = table.Column<string>(type: "TEXT", nullable: true),
                    processed = table.Column<int>(type: "INTEGER", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_batches", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "import_row_results",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    batch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entity_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    entity_type = table.Column<string>(type: "TEXT", nullable: true),
                    message = table.Column<string>(type: "TEXT", nullable: true),
                    row = table.Column<int>(type: "INTEGER", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_row_results", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "inbound_changes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    detail = table.Column<string>(type: "TEXT", nullable: true),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    local_snapshot_json = table.Column<string>(type: "TEXT", nullable: false),
                    payload_json = table.Column<string>(type: "TEXT", nullable: false),
                    received_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    reported_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    requested_by = table.Column<string>(type: "TEXT", nullable: false),
                    sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    settled_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    subject = table.Column<string>(type: "TEXT", nullable: true),
                    handled_by_user = table.Column<bool>(type: "INTEGER", nullable: false),
                    settled_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    summary = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbound_changes", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "incoming_transfers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    change_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    from_store_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_branch_code = table.Column<string>(type: "TEXT", nullable: false),
                    from_branch_name = table.Column<string>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: true),
                    arrived_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    value_total = table.Column<long>(type: "INTEGER", nullable: false),
                    received_value = table.Column<long>(type: "INTEGER", nullable: true),
                    short_value = table.Column<long>(type: "INTEGER", nullable: true),
                    receipt_number = table.Column<string>(type: "TEXT", nullable: true),
                    note = table.Column<string>(type: "TEXT", nullable: true),
                    received_business_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    received_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    receive_command_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    received_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    sender_shares_barcode_rules = table.Column<bool>(type: "INTEGER", nullable: true),
                    sender_in_store_prefix = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_incoming_transfers", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "journal_entries",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    source_type = table.Column<string>(type: "TEXT", nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_number = table.Column<string>(type: "TEXT", nullable: false),
                    reversal_of_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    memo = table.Column<string>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_journal_entries", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "locations",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_locations", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "missed_sales",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    text = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: true),
                    reason = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_missed_sales", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "money_accounts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    number = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_main = table.Column<bool>(type: "INTEGER", nullable: false),
                    account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_money_accounts", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "number_series",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    document_type = table.Column<string>(type: "TEXT", nullable: false),
                    prefix = table.Column<string>(type: "TEXT", nullable: false),
                    next_value = table.Column<long>(type: "INTEGER", nullable: false),
                    period = table.Column<string>(type: "TEXT", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    format = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_number_series", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "outbox_events",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    acknowledged_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    aggregate_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    aggregate_type = table.Column<string>(type: "TEXT", nullable: false),
                    aggregate_version = table.Column<int>(type: "INTEGER", nullable: false),
                    authority_epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    correlation_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    device_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    event_type = table.Column<string>(type: "TEXT", nullable: false),
                    occurred_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    payload_hash = table.Column<string>(type: "TEXT", nullable: false),
                    payload_json = table.Column<string>(type: "TEXT", nullable: false),
                    recovered_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    schema_version = table.Column<int>(type: "INTEGER", nullable: false),
                    sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    last_error = table.Column<string>(type: "TEXT", nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_outbox_events", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "party_opening_balances",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    party_type = table.Column<int>(type: "INTEGER", nullable: false),
                    party_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    as_of_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    party_name = table.Column<string>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_party_opening_balances", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "party_payments",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    party_type = table.Column<int>(type: "INTEGER", nullable: false),
                    party_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    tender = table.Column<int>(type: "INTEGER", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", nullable: true),
                    reference = table.Column<string>(type: "TEXT", nullable: true),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    party_name = table.Column<string>(type: "TEXT", nullable: false),
                    purpose = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_party_payments", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "peer_branches",
                columns: table => new
                {
                    cloud_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    store_branch_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_peer_branches", x => x.cloud_branch_id);
                });

            migrationBuilder.CreateTable(
                name: "price_lists",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    effective_from = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    effective_to = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_lists", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "print_jobs",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    copy_number = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    device_name = table.Column<string>(type: "TEXT", nullable: false),
                    document_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    document_type = table.Column<string>(type: "TEXT", nullable: false),
                    error = table.Column<string>(type: "TEXT", nullable: true),
                    format = table.Column<int>(type: "INTEGER", nullable: false),
                    printer_name = table.Column<string>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_jobs", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "promotions",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    allow_below_cost = table.Column<bool>(type: "INTEGER", nullable: false),
                    brand_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    discount_percent = table.Column<long>(type: "INTEGER", nullable: false),
                    ends_on = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    scope = table.Column<int>(type: "INTEGER", nullable: false),
                    starts_on = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    end_reason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_promotions", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "receipt_logos",
                columns: table => new
                {
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    png = table.Column<byte[]>(type: "BLOB", nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    width = table.Column<int>(type: "INTEGER", nullable: false),
                    height = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_receipt_logos", x => x.tenant_id);
                });

            migrationBuilder.CreateTable(
                name: "recovery_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    event_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    event_type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    handled_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    listed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    occurred_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                    sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    handled_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    summary = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_recovery_items", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "role_settings",
                columns: table => new
                {
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    role = table.Column<int>(type: "INTEGER", nullable: false),
                    owner_cash = table.Column<bool>(type: "INTEGER", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    max_discount_percent = table.Column<long>(type: "INTEGER", nullable: true),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    wholesale_switch = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_role_settings", x => new { x.tenant_id, x.role });
                });

            migrationBuilder.CreateTable(
                name: "settings_links",
                columns: table => new
                {
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    section = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    applied_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    changed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    changed_by = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    reason = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    revision = table.Column<int>(type: "INTEGER", nullable: false),
                    state = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_settings_links", x => new { x.tenant_id, x.section });
                });

            migrationBuilder.CreateTable(
                name: "staff",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    username = table.Column<string>(type: "TEXT", nullable: false),
                    display_name = table.Column<string>(type: "TEXT", nullable: false),
                    password_hash = table.Column<string>(type: "TEXT", nullable: false),
                    role = table.Column<int>(type: "INTEGER", nullable: false),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    failed_attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    locked_until_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    pin_hash = table.Column<string>(type: "TEXT", nullable: true),
                    pin_set_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    pin_failed_attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    pin_lockouts = table.Column<int>(type: "INTEGER", nullable: false),
                    pin_locked_until_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    password_changed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    must_change_password = table.Column<bool>(type: "INTEGER", nullable: false),
                    only_allowed_pcs = table.Column<bool>(type: "INTEGER", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_staff", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "staff_sessions",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    device_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    device_name = table.Column<string>(type: "TEXT", nullable: false),
                    expires_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    last_seen_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    revoked_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    token_hash = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_staff_sessions", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "stock_adjustments",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    value_total = table.Column<long>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    corrects_adjustment_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    corrects_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", nullable: true),
                    void_reason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_adjustments", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "stock_counts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    posted_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    reason = table.Column<string>(type: "TEXT", nullable: true),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    gain_value = table.Column<long>(type: "INTEGER", nullable: false),
                    loss_value = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_counts", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "stock_lots",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    qty_base = table.Column<long>(type: "INTEGER", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    first_received_on = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    first_source_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    first_source_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    lot_key = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_lots", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "stock_transfers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    from_location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    to_location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: true),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    value_total = table.Column<long>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfers", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "store_settings",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    default_location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    store_host_device_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    authority_epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    negative_stock_policy = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_header = table.Column<string>(type: "TEXT", nullable: false),
                    receipt_footer = table.Column<string>(type: "TEXT", nullable: false),
                    receipt_paper_width_mm = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_chars_per_line = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_copies = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_feed_lines = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_auto_print = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_auto_cut = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_open_drawer = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_show_cashier = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_show_customer = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_show_savings = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_show_barcode = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_header_note = table.Column<string>(type: "TEXT", nullable: true),
                    receipt_show_ntn = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_return_policy = table.Column<string>(type: "TEXT", nullable: true),
                    receipt_show_customer_balance = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_show_logo = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_logo_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    receipt_logo_width = table.Column<int>(type: "INTEGER", nullable: true),
                    receipt_logo_height = table.Column<int>(type: "INTEGER", nullable: true),
                    cash_rounding = table.Column<string>(type: "TEXT", nullable: false),
                    receipt_language = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    receipt_item_names = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    receipt_font_size = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    profile_version = table.Column<int>(type: "INTEGER", nullable: false),
                    receipt_version = table.Column<int>(type: "INTEGER", nullable: false),
                    business_version = table.Column<int>(type: "INTEGER", nullable: false),
                    scale_labels_json = table.Column<string>(type: "TEXT", nullable: false),
                    label_default_layout = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    label_layouts_json = table.Column<string>(type: "TEXT", nullable: false),
                    label_layouts_version = table.Column<int>(type: "INTEGER", nullable: false),
                    preset = table.Column<string>(type: "TEXT", nullable: false),
                    preset_version = table.Column<int>(type: "INTEGER", nullable: false),
                    show_all_features = table.Column<bool>(type: "INTEGER", nullable: false),
                    scale_labels_version = table.Column<int>(type: "INTEGER", nullable: false),
                    idle_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    counter_idle_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    security_version = table.Column<int>(type: "INTEGER", nullable: false),
                    crash_reports_send = table.Column<bool>(type: "INTEGER", nullable: false),
                    crash_reports_version = table.Column<int>(type: "INTEGER", nullable: false),
                    settings_snapshot_hash = table.Column<string>(type: "TEXT", nullable: true),
                    settings_snapshot_queue = table.Column<string>(type: "TEXT", nullable: true),
                    settings_snapshot_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tenders_json = table.Column<string>(type: "TEXT", nullable: false),
                    payments_version = table.Column<int>(type: "INTEGER", nullable: false),
                    max_discount_percent = table.Column<long>(type: "INTEGER", nullable: false),
                    sales_settings_version = table.Column<int>(type: "INTEGER", nullable: false),
                    walk_in_name = table.Column<string>(type: "TEXT", nullable: false),
                    walk_in_buyer_details = table.Column<string>(type: "TEXT", nullable: false),
                    walk_in_buyer_required_from = table.Column<long>(type: "INTEGER", nullable: true),
                    customer_required = table.Column<bool>(type: "INTEGER", nullable: false),
                    wholesale_needs_customer = table.Column<bool>(type: "INTEGER", nullable: false),
                    walk_in_version = table.Column<int>(type: "INTEGER", nullable: false),
                    price_mode = table.Column<string>(type: "TEXT", nullable: false),
                    price_mode_version = table.Column<int>(type: "INTEGER", nullable: false),
                    held_bills_seen_by = table.Column<string>(type: "TEXT", nullable: false),
                    held_bills_note = table.Column<string>(type: "TEXT", nullable: false),
                    held_bills_policy = table.Column<string>(type: "TEXT", nullable: false),
                    held_bills_max_per_counter = table.Column<int>(type: "INTEGER", nullable: true),
                    held_bills_discard_after_hours = table.Column<int>(type: "INTEGER", nullable: true),
                    held_bills_version = table.Column<int>(type: "INTEGER", nullable: false),
                    bill_number_pattern = table.Column<string>(type: "TEXT", nullable: false),
                    return_number_pattern = table.Column<string>(type: "TEXT", nullable: false),
                    bill_number_digits = table.Column<int>(type: "INTEGER", nullable: false),
                    bill_number_scope = table.Column<string>(type: "TEXT", nullable: false),
                    bill_number_restart = table.Column<string>(type: "TEXT", nullable: false),
                    bill_numbers_version = table.Column<int>(type: "INTEGER", nullable: false),
                    number_carry = table.Column<long>(type: "INTEGER", nullable: false),
                    number_carry_through = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    blind_close = table.Column<bool>(type: "INTEGER", nullable: false),
                    count_by_denomination = table.Column<bool>(type: "INTEGER", nullable: false),
                    opening_float_default = table.Column<long>(type: "INTEGER", nullable: true),
                    cash_settings_version = table.Column<int>(type: "INTEGER", nullable: false),
                    khata_over_limit = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    khata_overdue = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    khata_overdue_days = table.Column<int>(type: "INTEGER", nullable: true),
                    payment_allocation = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    khata_version = table.Column<int>(type: "INTEGER", nullable: false),
                    statement_detail = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    statement_show = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    statement_paper = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    statement_items = table.Column<bool>(type: "INTEGER", nullable: false),
                    statement_footer_note = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    statements_version = table.Column<int>(type: "INTEGER", nullable: false),
                    alert_low_stock = table.Column<bool>(type: "INTEGER", nullable: false),
                    alert_near_expiry = table.Column<bool>(type: "INTEGER", nullable: false),
                    alert_near_expiry_days = table.Column<int>(type: "INTEGER", nullable: false),
                    alert_over_credit_limit = table.Column<bool>(type: "INTEGER", nullable: false),
                    alerts_version = table.Column<int>(type: "INTEGER", nullable: false),
                    gateways_json = table.Column<string>(type: "TEXT", nullable: true),
                    gateway_secrets_protected = table.Column<string>(type: "TEXT", nullable: true),
                    gateways_version = table.Column<int>(type: "INTEGER", nullable: false),
                    sku_prefix = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    sku_digits = table.Column<int>(type: "INTEGER", nullable: false),
                    own_barcode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    own_barcode_prefix = table.Column<string>(type: "TEXT", maxLength: 4, nullable: false),
                    duplicate_barcodes = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    barcode_rules_version = table.Column<int>(type: "INTEGER", nullable: false),
                    item_default_tax_rate = table.Column<long>(type: "INTEGER", nullable: false),
                    item_default_reorder_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    item_default_reorder_loose_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    item_default_restock_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    item_default_restock_loose_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    item_defaults_version = table.Column<int>(type: "INTEGER", nullable: false),
                    prices_include_tax = table.Column<bool>(type: "INTEGER", nullable: false),
                    tax_prices_version = table.Column<int>(type: "INTEGER", nullable: false),
                    expired_sale = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    expiry_version = table.Column<int>(type: "INTEGER", nullable: false),
                    quick_add_mode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    quick_add_version = table.Column<int>(type: "INTEGER", nullable: false),
                    stock_lots_built_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    landed_cost_method = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    supplier_default_credit_days = table.Column<int>(type: "INTEGER", nullable: true),
                    supplier_payment_tender = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    supplier_return_approval = table.Column<bool>(type: "INTEGER", nullable: false),
                    supplier_return_limit = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    supplier_return_limit_days = table.Column<int>(type: "INTEGER", nullable: true),
                    buying_version = table.Column<int>(type: "INTEGER", nullable: false),
                    purchase_number_pattern = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    supplier_return_number_pattern = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    supplier_payment_number_pattern = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    purchase_number_digits = table.Column<int>(type: "INTEGER", nullable: false),
                    purchase_number_restart = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    purchase_numbers_version = table.Column<int>(type: "INTEGER", nullable: false),
                    business_day_cutoff_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    business_day_version = table.Column<int>(type: "INTEGER", nullable: false),
                    document_language = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    document_date_format = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    document_number_grouping = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    documents_version = table.Column<int>(type: "INTEGER", nullable: false),
                    opening_hours_json = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    opening_hours_version = table.Column<int>(type: "INTEGER", nullable: false),
                    transfer_receive_short = table.Column<bool>(type: "INTEGER", nullable: false),
                    transfer_send_approval = table.Column<bool>(type: "INTEGER", nullable: false),
                    transfer_approval_from = table.Column<long>(type: "INTEGER", nullable: true),
                    transfers_version = table.Column<int>(type: "INTEGER", nullable: false),
                    last_update_from = table.Column<string>(type: "TEXT", nullable: true),
                    last_update_to = table.Column<string>(type: "TEXT", nullable: true),
                    last_update_outcome = table.Column<string>(type: "TEXT", nullable: true),
                    last_update_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_update_automatic = table.Column<bool>(type: "INTEGER", nullable: false),
                    last_update_message = table.Column<string>(type: "TEXT", nullable: true),
                    update_mode = table.Column<string>(type: "TEXT", nullable: false),
                    update_window_start_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    update_window_end_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    update_settings_version = table.Column<int>(type: "INTEGER", nullable: false),
                    backup_daily_at_minutes = table.Column<int>(type: "INTEGER", nullable: true),
                    backup_on_shift_close = table.Column<bool>(type: "INTEGER", nullable: false),
                    backup_keep_count = table.Column<int>(type: "INTEGER", nullable: true),
                    backup_keep_days = table.Column<int>(type: "INTEGER", nullable: true),
                    backup_copy_to = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    backup_key_protected = table.Column<string>(type: "TEXT", nullable: true),
                    backup_key_salt = table.Column<string>(type: "TEXT", nullable: true),
                    backup_key_iterations = table.Column<int>(type: "INTEGER", nullable: true),
                    backup_password_set_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_backup_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_backup_file = table.Column<string>(type: "TEXT", nullable: true),
                    last_backup_error = table.Column<string>(type: "TEXT", nullable: true),
                    numbers_advanced_on_restore = table.Column<bool>(type: "INTEGER", nullable: false),
                    outbox_sequence_floor = table.Column<long>(type: "INTEGER", nullable: false),
                    books_closed_through = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    licence_clock_high_water_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    restored_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    restored_outbox_max = table.Column<long>(type: "INTEGER", nullable: true),
                    restore_finish_pending = table.Column<bool>(type: "INTEGER", nullable: false),
                    restore_mark = table.Column<int>(type: "INTEGER", nullable: false),
                    restore_finished_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    restore_finished_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    restore_finished_how = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    recovery_state = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    recovery_started_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    recovery_finished_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    recovered_through_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    recovery_applied = table.Column<int>(type: "INTEGER", nullable: false),
                    recovery_listed = table.Column<int>(type: "INTEGER", nullable: false),
                    recovery_note = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    recovery_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    last_scheduled_backup_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_backup_bytes = table.Column<long>(type: "INTEGER", nullable: true),
                    last_backup_verified = table.Column<bool>(type: "INTEGER", nullable: true),
                    last_backup_verify_note = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    last_backup_copy_error = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    last_backup_copied_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    sync_paused = table.Column<bool>(type: "INTEGER", nullable: false),
                    sync_paused_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    sync_paused_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    sync_schedule_on = table.Column<bool>(type: "INTEGER", nullable: false),
                    sync_pause_from_minute = table.Column<int>(type: "INTEGER", nullable: false),
                    sync_pause_to_minute = table.Column<int>(type: "INTEGER", nullable: false),
                    sync_resumed_until_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    backup_warn_after_days = table.Column<int>(type: "INTEGER", nullable: false),
                    cloud_url = table.Column<string>(type: "TEXT", nullable: true),
                    cloud_tenant_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    cloud_branch_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    device_token_protected = table.Column<string>(type: "TEXT", nullable: true),
                    cloud_paired_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_sync_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_sync_error = table.Column<string>(type: "TEXT", nullable: true),
                    cloud_last_contiguous_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    cloud_pull_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    gateway_event_cursor = table.Column<long>(type: "INTEGER", nullable: false),
                    catalog_published_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    entitlement_keys_json = table.Column<string>(type: "TEXT", nullable: true),
                    entitlement_grant_key_id = table.Column<string>(type: "TEXT", nullable: true),
                    entitlement_grant_payload = table.Column<string>(type: "TEXT", nullable: true),
                    entitlement_grant_signature = table.Column<string>(type: "TEXT", nullable: true),
                    entitlement_checked_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    entitlement_error = table.Column<string>(type: "TEXT", nullable: true),
                    password_min_length = table.Column<int>(type: "INTEGER", nullable: false),
                    password_letters_and_digits = table.Column<bool>(type: "INTEGER", nullable: false),
                    password_expiry_days = table.Column<int>(type: "INTEGER", nullable: true),
                    password_expiry_from_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    password_history_count = table.Column<int>(type: "INTEGER", nullable: false),
                    pin_min_length = table.Column<int>(type: "INTEGER", nullable: false),
                    pin_refuse_obvious = table.Column<bool>(type: "INTEGER", nullable: false),
                    pin_history_count = table.Column<int>(type: "INTEGER", nullable: false),
                    lockout_tries = table.Column<int>(type: "INTEGER", nullable: false),
                    lockout_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    sign_in_policy_version = table.Column<int>(type: "INTEGER", nullable: false),
                    pc_access_version = table.Column<int>(type: "INTEGER", nullable: false),
                    backup_times = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    backup_cloud_copy = table.Column<bool>(type: "INTEGER", nullable: false),
                    backup_cloud_keep_days = table.Column<int>(type: "INTEGER", nullable: true),
                    backup_cloud_keep_count = table.Column<int>(type: "INTEGER", nullable: false),
                    cloud_backup_quota_bytes = table.Column<long>(type: "INTEGER", nullable: true),
                    cloud_backup_used_bytes = table.Column<long>(type: "INTEGER", nullable: true),
                    backup_settings_version = table.Column<int>(type: "INTEGER", nullable: false),
                    sync_settings_version = table.Column<int>(type: "INTEGER", nullable: false),
                    urdu_names_on_screens = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    display_version = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    resend_started_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    resend_started_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    resend_until_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    resend_next_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    resend_total = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_sent = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_accepted = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_known = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_conflicts = table.Column<int>(type: "INTEGER", nullable: false),
                    resend_last_batch_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    resend_stop_requested = table.Column<bool>(type: "INTEGER", nullable: false),
                    resend_finished_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    resend_outcome = table.Column<string>(type: "TEXT", maxLength: 12, nullable: true),
                    resend_note = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    cloud_unpaired_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    late_charges_on = table.Column<bool>(type: "INTEGER", nullable: false),
                    late_charge_after_days = table.Column<int>(type: "INTEGER", nullable: false),
                    late_charge_kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    late_charge_value = table.Column<long>(type: "INTEGER", nullable: false),
                    late_charge_cap_per_bill = table.Column<long>(type: "INTEGER", nullable: true),
                    late_charge_every_days = table.Column<int>(type: "INTEGER", nullable: false),
                    late_charges_version = table.Column<int>(type: "INTEGER", nullable: false),
                    sms_api_key_protected = table.Column<string>(type: "TEXT", nullable: true),
                    sms_api_key_hint = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    sms_sender_id = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    sms_template_id = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    sms_var_name = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    sms_var_amount = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    sms_var_shop = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    sms_var_days = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    sms_min_days_between = table.Column<int>(type: "INTEGER", nullable: false),
                    sms_reminders_version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_store_settings", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "suppliers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    address = table.Column<string>(type: "TEXT", nullable: true),
                    contact_person = table.Column<string>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    credit_days = table.Column<int>(type: "INTEGER", nullable: true),
                    email = table.Column<string>(type: "TEXT", nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    ntn = table.Column<string>(type: "TEXT", nullable: true),
                    phone = table.Column<string>(type: "TEXT", nullable: true),
                    return_window_days = table.Column<int>(type: "INTEGER", nullable: true),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suppliers", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tax_profiles",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    default_pct_code = table.Column<string>(type: "TEXT", nullable: true),
                    effective_from = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    mock_behaviour = table.Column<int>(type: "INTEGER", nullable: false),
                    mode = table.Column<int>(type: "INTEGER", nullable: false),
                    ntn = table.Column<string>(type: "TEXT", nullable: true),
                    outage_queue_allowed = table.Column<bool>(type: "INTEGER", nullable: false),
                    pos_fee_enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    pos_id = table.Column<string>(type: "TEXT", nullable: true),
                    pral_connection = table.Column<int>(type: "INTEGER", nullable: false),
                    pral_environment = table.Column<int>(type: "INTEGER", nullable: false),
                    registered_address = table.Column<string>(type: "TEXT", nullable: true),
                    registered_name = table.Column<string>(type: "TEXT", nullable: true),
                    route = table.Column<int>(type: "INTEGER", nullable: false),
                    strn = table.Column<string>(type: "TEXT", nullable: true),
                    token_protected = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tax_profiles", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tenants",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    email = table.Column<string>(type: "TEXT", nullable: true),
                    legal_name = table.Column<string>(type: "TEXT", nullable: true),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    ntn = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tenants", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    added_at_till_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    added_at_till_by = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    allow_fractional_base = table.Column<bool>(type: "INTEGER", nullable: false),
                    brand_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    measured_in_decimal = table.Column<bool>(type: "INTEGER", nullable: false),
                    needs_review = table.Column<bool>(type: "INTEGER", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    pct_code = table.Column<string>(type: "TEXT", nullable: true),
                    reorder_level_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    restock_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    reviewed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    reviewed_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    scale_item_code = table.Column<string>(type: "TEXT", nullable: true),
                    search_names = table.Column<string>(type: "TEXT", nullable: true),
                    shelf_location = table.Column<string>(type: "TEXT", nullable: true),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    subtitle = table.Column<string>(type: "TEXT", nullable: true),
                    tax_category = table.Column<string>(type: "TEXT", nullable: false),
                    tax_rate = table.Column<long>(type: "INTEGER", nullable: false),
                    third_schedule = table.Column<bool>(type: "INTEGER", nullable: false),
                    till_barcode = table.Column<string>(type: "TEXT", maxLength: 48, nullable: true),
                    till_barcode_by = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    till_barcode_unit = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    title = table.Column<string>(type: "TEXT", nullable: false),
                    track_expiry = table.Column<bool>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    urdu_name = table.Column<string>(type: "TEXT", nullable: true),
                    variant = table.Column<string>(type: "TEXT", nullable: true),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    till_barcode_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.id);
                    table.ForeignKey(
                        name: "FK_products_brands_brand_id",
                        column: x => x.brand_id,
                        principalTable: "brands",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "billing_scales",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount_decimals = table.Column<int>(type: "INTEGER", nullable: false),
                    auto_shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    barcode_flag = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    baud_rate = table.Column<int>(type: "INTEGER", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    clear_after_save = table.Column<bool>(type: "INTEGER", nullable: false),
                    collect_every_minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    com_port = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    connection = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    host = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    key_columns = table.Column<int>(type: "INTEGER", nullable: false),
                    key_count = table.Column<int>(type: "INTEGER", nullable: false),
                    keys_confirmed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    keys_confirmed_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    keys_json = table.Column<string>(type: "TEXT", nullable: true),
                    keys_sent_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    keys_sent_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    keys_version = table.Column<int>(type: "INTEGER", nullable: false),
                    last_cleared_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_clock_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_collect_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_collect_records = table.Column<int>(type: "INTEGER", nullable: true),
                    last_contact_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_error = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    last_error_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_items_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    model = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    name_chars = table.Column<int>(type: "INTEGER", nullable: false),
                    name_lines = table.Column<int>(type: "INTEGER", nullable: false),
                    plu_max = table.Column<int>(type: "INTEGER", nullable: false),
                    plu_min = table.Column<int>(type: "INTEGER", nullable: false),
                    port = table.Column<int>(type: "INTEGER", nullable: false),
                    price_decimals = table.Column<int>(type: "INTEGER", nullable: false),
                    protocol = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    record_epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    records_mode = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false),
                    scale_no = table.Column<int>(type: "INTEGER", nullable: false),
                    set_clock_daily = table.Column<bool>(type: "INTEGER", nullable: false),
                    shelf_life_days = table.Column<int>(type: "INTEGER", nullable: false),
                    taken_over_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    taken_over_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    weight_unit = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_billing_scales", x => x.id);
                    table.ForeignKey(
                        name: "FK_billing_scales_counters_counter_id",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "held_bills",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    note = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    price_tier = table.Column<int>(type: "INTEGER", nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    customer_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    buyer_name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    buyer_phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    lines_json = table.Column<string>(type: "TEXT", nullable: false),
                    line_count = table.Column<int>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: true),
                    held_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    held_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    first_held_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    held_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    held_offline = table.Column<bool>(type: "INTEGER", nullable: false),
                    handed_over_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    claim_counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    claim_staff_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    claim_staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    claimed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    claim_seen_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    approved_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    closed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    discarded_on = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    discarded_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    discarded_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    discard_reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    discard_how = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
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

            migrationBuilder.CreateTable(
                name: "shifts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    closed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    closed_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    counted_cash = table.Column<long>(type: "INTEGER", nullable: true),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    expected_cash = table.Column<long>(type: "INTEGER", nullable: true),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    opened_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    opening_float = table.Column<long>(type: "INTEGER", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    denominations_json = table.Column<string>(type: "TEXT", nullable: true),
                    variance = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shifts", x => x.id);
                    table.ForeignKey(
                        name: "FK_shifts_counters_counter_id",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "customer_order_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    delivered_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    discount_percent = table.Column<long>(type: "INTEGER", nullable: true),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    note = table.Column<string>(type: "TEXT", nullable: true),
                    order_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ordered_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    price_note = table.Column<string>(type: "TEXT", nullable: true),
                    price_source = table.Column<int>(type: "INTEGER", nullable: false),
                    price_tier = table.Column<int>(type: "INTEGER", nullable: true),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    reserved_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_price = table.Column<long>(type: "INTEGER", nullable: false),
                    urdu_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    cancelled_base_qty = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_order_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_customer_order_lines_customer_orders_order_id",
                        column: x => x.order_id,
                        principalTable: "customer_orders",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "incoming_transfer_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    incoming_transfer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    local_product_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    title = table.Column<string>(type: "TEXT", nullable: false),
                    variant = table.Column<string>(type: "TEXT", nullable: true),
                    urdu_name = table.Column<string>(type: "TEXT", nullable: true),
                    base_unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    base_unit_name = table.Column<string>(type: "TEXT", nullable: false),
                    sold_loose = table.Column<bool>(type: "INTEGER", nullable: false),
                    retail = table.Column<long>(type: "INTEGER", nullable: true),
                    wholesale = table.Column<long>(type: "INTEGER", nullable: true),
                    tax_rate = table.Column<long>(type: "INTEGER", nullable: true),
                    pct_code = table.Column<string>(type: "TEXT", nullable: true),
                    third_schedule = table.Column<bool>(type: "INTEGER", nullable: true),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false),
                    received_base_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    received_value = table.Column<long>(type: "INTEGER", nullable: true),
                    lots_json = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    matched_by = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    unit_code = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    barcode = table.Column<string>(type: "TEXT", nullable: true),
                    factor = table.Column<long>(type: "INTEGER", nullable: true),
                    brand = table.Column<string>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_incoming_transfer_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_incoming_transfer_lines_incoming_transfers_incoming_transfer_id",
                        column: x => x.incoming_transfer_id,
                        principalTable: "incoming_transfers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "journal_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entry_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    account_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    account_code = table.Column<string>(type: "TEXT", nullable: false),
                    debit = table.Column<long>(type: "INTEGER", nullable: false),
                    credit = table.Column<long>(type: "INTEGER", nullable: false),
                    party_type = table.Column<int>(type: "INTEGER", nullable: true),
                    party_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    tender = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_journal_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_journal_lines_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_journal_lines_journal_entries_entry_id",
                        column: x => x.entry_id,
                        principalTable: "journal_entries",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "money_account_openings",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    as_of_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    account_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_money_account_openings", x => x.id);
                    table.ForeignKey(
                        name: "FK_money_account_openings_money_accounts_money_account_id",
                        column: x => x.money_account_id,
                        principalTable: "money_accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "payment_allocations",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    payment_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    party_type = table.Column<int>(type: "INTEGER", nullable: false),
                    party_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    document_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_allocations", x => x.id);
                    table.ForeignKey(
                        name: "FK_payment_allocations_party_payments_payment_id",
                        column: x => x.payment_id,
                        principalTable: "party_payments",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "customers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    address = table.Column<string>(type: "TEXT", nullable: true),
                    cnic = table.Column<string>(type: "TEXT", nullable: true),
                    code = table.Column<string>(type: "TEXT", nullable: true),
                    contract_prices_version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    credit_days = table.Column<int>(type: "INTEGER", nullable: true),
                    credit_limit = table.Column<long>(type: "INTEGER", nullable: true),
                    group_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    mobile = table.Column<string>(type: "TEXT", nullable: true),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    no_sms = table.Column<bool>(type: "INTEGER", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    phone = table.Column<string>(type: "TEXT", nullable: true),
                    price_list_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    price_tier = table.Column<int>(type: "INTEGER", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customers", x => x.id);
                    table.ForeignKey(
                        name: "FK_customers_price_lists_price_list_id",
                        column: x => x.price_list_id,
                        principalTable: "price_lists",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "price_list_rules",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    brand_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", nullable: true),
                    discount_percent = table.Column<long>(type: "INTEGER", nullable: false),
                    price_list_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_list_rules", x => x.id);
                    table.ForeignKey(
                        name: "FK_price_list_rules_brands_brand_id",
                        column: x => x.brand_id,
                        principalTable: "brands",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_price_list_rules_price_lists_price_list_id",
                        column: x => x.price_list_id,
                        principalTable: "price_lists",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "document_drafts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: true),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    content_json = table.Column<string>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_by_name = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    line_count = table.Column<int>(type: "INTEGER", nullable: false),
                    party_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    snapshot_json = table.Column<string>(type: "TEXT", nullable: false),
                    title = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_by_name = table.Column<string>(type: "TEXT", nullable: false),
                    content_hash = table.Column<string>(type: "TEXT", nullable: false),
                    updated_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_drafts", x => x.id);
                    table.ForeignKey(
                        name: "FK_document_drafts_staff_created_by",
                        column: x => x.created_by,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "manager_approvals",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    action = table.Column<string>(type: "TEXT", nullable: false),
                    approved_by_name = table.Column<string>(type: "TEXT", nullable: false),
                    approved_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    document_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    document_type = table.Column<string>(type: "TEXT", nullable: false),
                    expires_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    permissions = table.Column<string>(type: "TEXT", nullable: false),
                    requested_by_name = table.Column<string>(type: "TEXT", nullable: false),
                    requested_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    subject = table.Column<string>(type: "TEXT", nullable: false),
                    summary = table.Column<string>(type: "TEXT", nullable: false),
                    used_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_manager_approvals", x => x.id);
                    table.ForeignKey(
                        name: "FK_manager_approvals_staff_approved_by_staff_id",
                        column: x => x.approved_by_staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_manager_approvals_staff_requested_by_staff_id",
                        column: x => x.requested_by_staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "notification_reads",
                columns: table => new
                {
                    key = table.Column<string>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    fingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    read_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notification_reads", x => new { x.staff_id, x.key });
                    table.ForeignKey(
                        name: "FK_notification_reads_staff_staff_id",
                        column: x => x.staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "staff_credential_history",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    replaced_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_staff_credential_history", x => x.id);
                    table.ForeignKey(
                        name: "FK_staff_credential_history_staff_staff_id",
                        column: x => x.staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "staff_pc_rules",
                columns: table => new
                {
                    device_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    rule = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_staff_pc_rules", x => new { x.staff_id, x.device_id });
                    table.ForeignKey(
                        name: "FK_staff_pc_rules_devices_device_id",
                        column: x => x.device_id,
                        principalTable: "devices",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_staff_pc_rules_staff_staff_id",
                        column: x => x.staff_id,
                        principalTable: "staff",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "stock_lot_moves",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    lot_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    qty_base = table.Column<long>(type: "INTEGER", nullable: false),
                    type = table.Column<int>(type: "INTEGER", nullable: true),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    source_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    movement_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    occurred_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_lot_moves", x => x.id);
                    table.ForeignKey(
                        name: "FK_stock_lot_moves_stock_lots_lot_id",
                        column: x => x.lot_id,
                        principalTable: "stock_lots",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_orders",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    close_reason = table.Column<string>(type: "TEXT", nullable: true),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    expected_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    order_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_name = table.Column<string>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_orders", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_orders_suppliers_supplier_id",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_receipts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    charges_method = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    charges_on_bill = table.Column<long>(type: "INTEGER", nullable: false),
                    charges_paid_cash = table.Column<long>(type: "INTEGER", nullable: false),
                    charges_total = table.Column<long>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    discount_total = table.Column<long>(type: "INTEGER", nullable: false),
                    gross_total = table.Column<long>(type: "INTEGER", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    paid_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    paid_money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    paid_money_account_name = table.Column<string>(type: "TEXT", nullable: true),
                    paid_with = table.Column<int>(type: "INTEGER", nullable: true),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    purchase_order_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_invoice_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    supplier_invoice_no = table.Column<string>(type: "TEXT", nullable: true),
                    supplier_name = table.Column<string>(type: "TEXT", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    void_reason = table.Column<string>(type: "TEXT", nullable: true),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    void_shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_receipts", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_receipts_suppliers_supplier_id",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "supplier_returns",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    approved_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    claim_total = table.Column<long>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    cost_total = table.Column<long>(type: "INTEGER", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    outside_window = table.Column<bool>(type: "INTEGER", nullable: false),
                    past_shop_limit = table.Column<bool>(type: "INTEGER", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: false),
                    reference = table.Column<string>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_name = table.Column<string>(type: "TEXT", nullable: false),
                    void_reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    window_override_reason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_returns", x => x.id);
                    table.ForeignKey(
                        name: "FK_supplier_returns_suppliers_supplier_id",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "branch_transfer_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    transfer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false),
                    received_base_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    lots_json = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branch_transfer_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_branch_transfer_lines_branch_transfers_transfer_id",
                        column: x => x.transfer_id,
                        principalTable: "branch_transfers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_branch_transfer_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "inventory_movements",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    type = table.Column<int>(type: "INTEGER", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    qty_base = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false),
                    unit_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    source_type = table.Column<string>(type: "TEXT", nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    occurred_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inventory_movements", x => x.id);
                    table.ForeignKey(
                        name: "FK_inventory_movements_locations_location_id",
                        column: x => x.location_id,
                        principalTable: "locations",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_inventory_movements_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_barcodes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_barcodes", x => x.id);
                    table.ForeignKey(
                        name: "FK_product_barcodes_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_units",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    code = table.Column<string>(type: "TEXT", nullable: false),
                    factor_to_base = table.Column<long>(type: "INTEGER", nullable: false),
                    is_base = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_purchasable = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_sellable = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sort_order = table.Column<int>(type: "INTEGER", nullable: false),
                    weight_grams = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_units", x => x.id);
                    table.ForeignKey(
                        name: "FK_product_units_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "promotion_products",
                columns: table => new
                {
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    promotion_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_promotion_products", x => new { x.promotion_id, x.product_id });
                    table.ForeignKey(
                        name: "FK_promotion_products_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_promotion_products_promotions_promotion_id",
                        column: x => x.promotion_id,
                        principalTable: "promotions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "stock_balances",
                columns: table => new
                {
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    qty_base = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_balances", x => new { x.location_id, x.product_id, x.state });
                    table.ForeignKey(
                        name: "FK_stock_balances_locations_location_id",
                        column: x => x.location_id,
                        principalTable: "locations",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_balances_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_count_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    count_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    base_unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    counted_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    book_qty_at_count = table.Column<long>(type: "INTEGER", nullable: true),
                    counted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    entered_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    counted_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    variance_qty = table.Column<long>(type: "INTEGER", nullable: true),
                    value = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_count_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_stock_count_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_count_lines_stock_counts_count_id",
                        column: x => x.count_id,
                        principalTable: "stock_counts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_transfer_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    transfer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_stock_transfer_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_transfer_lines_stock_transfers_transfer_id",
                        column: x => x.transfer_id,
                        principalTable: "stock_transfers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "transfer_item_maps",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_store_branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sender_product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    local_product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sender_title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_transfer_item_maps", x => x.id);
                    table.ForeignKey(
                        name: "FK_transfer_item_maps_products_local_product_id",
                        column: x => x.local_product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "billing_scale_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    error = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    last_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    name_on_scale = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    plu = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    scale_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sent_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    sent_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    tried_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_billing_scale_items", x => x.id);
                    table.ForeignKey(
                        name: "FK_billing_scale_items_billing_scales_scale_id",
                        column: x => x.scale_id,
                        principalTable: "billing_scales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "billing_scale_records",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    amount_before_discount = table.Column<long>(type: "INTEGER", nullable: false),
                    amount_before_discount_raw = table.Column<long>(type: "INTEGER", nullable: false),
                    amount_raw = table.Column<long>(type: "INTEGER", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    body = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    collected_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    collection_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    department = table.Column<int>(type: "INTEGER", nullable: false),
                    discount = table.Column<long>(type: "INTEGER", nullable: false),
                    discount_packed = table.Column<long>(type: "INTEGER", nullable: false),
                    dismiss_reason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    dismissed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    dismissed_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    document_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    document_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    epoch = table.Column<string>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    last_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    mapped_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    plu = table.Column<int>(type: "INTEGER", nullable: false),
                    price_difference = table.Column<long>(type: "INTEGER", nullable: true),
                    price_raw = table.Column<long>(type: "INTEGER", nullable: false),
                    prive_lio_amount = table.Column<long>(type: "INTEGER", nullable: true),
                    problem = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    qty_base = table.Column<long>(type: "INTEGER", nullable: true),
                    raw = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    record_no = table.Column<int>(type: "INTEGER", nullable: false),
                    scale_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    shop = table.Column<int>(type: "INTEGER", nullable: false),
                    sold_at_local = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    sold_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    unit_price = table.Column<long>(type: "INTEGER", nullable: false),
                    weigh_mode = table.Column<int>(type: "INTEGER", nullable: false),
                    mapped_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    weight_raw = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_billing_scale_records", x => x.id);
                    table.ForeignKey(
                        name: "FK_billing_scale_records_billing_scales_scale_id",
                        column: x => x.scale_id,
                        principalTable: "billing_scales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "late_payment_charges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    bill_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    bill_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    due_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    number = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    overdue_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    overdue_days = table.Column<int>(type: "INTEGER", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    rate = table.Column<long>(type: "INTEGER", nullable: false),
                    source_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    source_type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    void_reason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_late_payment_charges", x => x.id);
                    table.ForeignKey(
                        name: "FK_late_payment_charges_customers_customer_id",
                        column: x => x.customer_id,
                        principalTable: "customers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sales",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    buyer_name = table.Column<string>(type: "TEXT", nullable: true),
                    buyer_phone = table.Column<string>(type: "TEXT", nullable: true),
                    cash_tendered = table.Column<long>(type: "INTEGER", nullable: false),
                    change_given = table.Column<long>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    customer_balance_after = table.Column<long>(type: "INTEGER", nullable: true),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    customer_name = table.Column<string>(type: "TEXT", nullable: false),
                    discount_total = table.Column<long>(type: "INTEGER", nullable: false),
                    fiscal_status = table.Column<int>(type: "INTEGER", nullable: false),
                    gross_total = table.Column<long>(type: "INTEGER", nullable: false),
                    khata_limit = table.Column<long>(type: "INTEGER", nullable: true),
                    khata_over_limit_by = table.Column<long>(type: "INTEGER", nullable: true),
                    khata_overdue_days = table.Column<int>(type: "INTEGER", nullable: true),
                    khata_override = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    khata_override_by = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    on_account_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    order_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    pos_fee = table.Column<long>(type: "INTEGER", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    price_tier = table.Column<int>(type: "INTEGER", nullable: false),
                    prices_include_tax = table.Column<bool>(type: "INTEGER", nullable: false),
                    returned_total = table.Column<long>(type: "INTEGER", nullable: false),
                    rounding = table.Column<long>(type: "INTEGER", nullable: false),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    tax_total = table.Column<long>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    void_reason = table.Column<string>(type: "TEXT", nullable: true),
                    void_shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales", x => x.id);
                    table.ForeignKey(
                        name: "FK_sales_counters_counter_id",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_customers_customer_id",
                        column: x => x.customer_id,
                        principalTable: "customers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_shifts_shift_id",
                        column: x => x.shift_id,
                        principalTable: "shifts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sms_reminders",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount_due = table.Column<long>(type: "INTEGER", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    failure = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    last_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    mobile = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    mobile_masked = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    next_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    overdue_days = table.Column<int>(type: "INTEGER", nullable: false),
                    provider_id = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    provider_reply = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    requested_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    requested_by = table.Column<Guid>(type: "TEXT", nullable: false),
                    requested_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    requested_on = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    sent_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sms_reminders", x => x.id);
                    table.ForeignKey(
                        name: "FK_sms_reminders_customers_customer_id",
                        column: x => x.customer_id,
                        principalTable: "customers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_charges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    on_supplier_bill = table.Column<bool>(type: "INTEGER", nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    tender = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_charges", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_charges_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_later_charges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    method = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    notes = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    on_supplier_bill = table.Column<long>(type: "INTEGER", nullable: false),
                    paid_cash = table.Column<long>(type: "INTEGER", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    receipt_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    reference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    to_cost_of_sales = table.Column<long>(type: "INTEGER", nullable: false),
                    to_stock = table.Column<long>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    void_reason = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    void_shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    voided_by = table.Column<Guid>(type: "TEXT", nullable: true),
                    voided_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_later_charges", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_later_charges_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_supplier_changes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    changed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    from_supplier_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    from_supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    to_supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    to_supplier_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_supplier_changes", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_suppliers_from_supplier_id",
                        column: x => x.from_supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_supplier_changes_suppliers_to_supplier_id",
                        column: x => x.to_supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "supplier_credit_notes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    notes = table.Column<string>(type: "TEXT", nullable: true),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    return_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    supplier_name = table.Column<string>(type: "TEXT", nullable: false),
                    supplier_reference = table.Column<string>(type: "TEXT", nullable: true),
                    written_off = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_credit_notes", x => x.id);
                    table.ForeignKey(
                        name: "FK_supplier_credit_notes_supplier_returns_return_id",
                        column: x => x.return_id,
                        principalTable: "supplier_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "contract_prices",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    effective_from = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    effective_to = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    price = table.Column<long>(type: "INTEGER", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_contract_prices", x => x.id);
                    table.ForeignKey(
                        name: "FK_contract_prices_customers_customer_id",
                        column: x => x.customer_id,
                        principalTable: "customers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_contract_prices_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "label_prints",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    price = table.Column<long>(type: "INTEGER", nullable: false),
                    wholesale_price = table.Column<long>(type: "INTEGER", nullable: true),
                    copies = table.Column<int>(type: "INTEGER", nullable: false),
                    retail_printed = table.Column<bool>(type: "INTEGER", nullable: false),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    printed_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_label_prints", x => x.id);
                    table.ForeignKey(
                        name: "FK_label_prints_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "price_list_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    price = table.Column<long>(type: "INTEGER", nullable: false),
                    price_list_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_list_items", x => x.id);
                    table.ForeignKey(
                        name: "FK_price_list_items_price_lists_price_list_id",
                        column: x => x.price_list_id,
                        principalTable: "price_lists",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_price_list_items_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_price_list_items_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_prices",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    effective_from = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    effective_to = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    price = table.Column<long>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tier = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_prices", x => x.id);
                    table.ForeignKey(
                        name: "FK_product_prices_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_product_prices_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_order_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    billed_value = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    free_received_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    order_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ordered_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    received_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    cancelled_base_qty = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_order_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_order_lines_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_order_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_order_lines_purchase_orders_order_id",
                        column: x => x.order_id,
                        principalTable: "purchase_orders",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_receipt_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    discount = table.Column<long>(type: "INTEGER", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    free_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    gross = table.Column<long>(type: "INTEGER", nullable: false),
                    landed_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    net = table.Column<long>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    purchase_order_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    receipt_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    unit_name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_receipt_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_receipt_lines_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_receipt_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_purchase_receipt_lines_purchase_receipts_receipt_id",
                        column: x => x.receipt_id,
                        principalTable: "purchase_receipts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "quantity_breaks",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    effective_from = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    effective_to = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    min_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    price = table.Column<long>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_quantity_breaks", x => x.id);
                    table.ForeignKey(
                        name: "FK_quantity_breaks_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_quantity_breaks_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_adjustment_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    adjustment_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    unit_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    value = table.Column<long>(type: "INTEGER", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    corrects_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    opening_value = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_adjustment_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_stock_adjustment_lines_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_adjustment_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_adjustment_lines_stock_adjustments_adjustment_id",
                        column: x => x.adjustment_id,
                        principalTable: "stock_adjustments",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "supplier_return_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    claim_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    cost = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    from_receipt_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    from_receipt_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    last_received_on = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    return_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    state = table.Column<int>(type: "INTEGER", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_price = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_return_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_supplier_return_lines_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_supplier_return_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_supplier_return_lines_supplier_returns_return_id",
                        column: x => x.return_id,
                        principalTable: "supplier_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_count_lots",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    count_line_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    batch_no = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    lot_key = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    counted_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    book_qty_at_count = table.Column<long>(type: "INTEGER", nullable: false),
                    variance_qty = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_count_lots", x => x.id);
                    table.ForeignKey(
                        name: "FK_stock_count_lots_stock_count_lines_count_line_id",
                        column: x => x.count_line_id,
                        principalTable: "stock_count_lines",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "payment_intents",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    bill_command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    cancel_requested_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    captured_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    created_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    customer_phone = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    deeplink = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    device_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    expires_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    failure_code = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    gateway_reachable = table.Column<bool>(type: "INTEGER", nullable: false),
                    gross_account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    idempotency_key = table.Column<Guid>(type: "TEXT", nullable: false),
                    last_checked_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_notice_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    message = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    paid_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    provider = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    provider_data = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    provider_intent_id = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    provider_reference = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    provider_refund_reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    provider_refunded_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    qr_payload = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    refund_note = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    refund_reference = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    refunded_amount = table.Column<long>(type: "INTEGER", nullable: false),
                    refunded_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    refunded_by_name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    refunded_by_staff_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    request_hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_payment_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    settlement_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    tender = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    settled_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    settled_refund_amount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_intents", x => x.id);
                    table.ForeignKey(
                        name: "FK_payment_intents_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sale_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    cost = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    discount = table.Column<long>(type: "INTEGER", nullable: false),
                    discount_reason = table.Column<string>(type: "TEXT", nullable: true),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    gross = table.Column<long>(type: "INTEGER", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    measure_amount = table.Column<long>(type: "INTEGER", nullable: true),
                    measure_device = table.Column<string>(type: "TEXT", nullable: true),
                    measure_raw = table.Column<string>(type: "TEXT", nullable: true),
                    measure_reason = table.Column<string>(type: "TEXT", nullable: true),
                    measure_source = table.Column<string>(type: "TEXT", nullable: true),
                    net = table.Column<long>(type: "INTEGER", nullable: false),
                    order_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    pct_code = table.Column<string>(type: "TEXT", nullable: true),
                    price_note = table.Column<string>(type: "TEXT", nullable: true),
                    price_source = table.Column<int>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    product_unit_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    qty = table.Column<long>(type: "INTEGER", nullable: false),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sku = table.Column<string>(type: "TEXT", nullable: false),
                    tax = table.Column<long>(type: "INTEGER", nullable: false),
                    tax_category = table.Column<string>(type: "TEXT", nullable: false),
                    tax_rate = table.Column<long>(type: "INTEGER", nullable: false),
                    third_schedule = table.Column<bool>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_name = table.Column<string>(type: "TEXT", nullable: false),
                    unit_price = table.Column<long>(type: "INTEGER", nullable: false),
                    returned_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    returned_cost = table.Column<long>(type: "INTEGER", nullable: false),
                    returned_net = table.Column<long>(type: "INTEGER", nullable: false),
                    returned_tax = table.Column<long>(type: "INTEGER", nullable: false),
                    urdu_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_sale_lines_product_units_product_unit_id",
                        column: x => x.product_unit_id,
                        principalTable: "product_units",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_lines_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sale_payments",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    gateway_provider = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", nullable: false),
                    payment_intent_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    reference = table.Column<string>(type: "TEXT", nullable: true),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    tender = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_payments", x => x.id);
                    table.ForeignKey(
                        name: "FK_sale_payments_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sale_returns",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    branch_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    business_date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    command_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    cost_total = table.Column<long>(type: "INTEGER", nullable: false),
                    counter_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    customer_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    location_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    net_total = table.Column<long>(type: "INTEGER", nullable: false),
                    number = table.Column<string>(type: "TEXT", nullable: false),
                    posted_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    reason = table.Column<string>(type: "TEXT", nullable: false),
                    refund_gateway = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    refund_money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    refund_money_account_name = table.Column<string>(type: "TEXT", nullable: true),
                    refund_reference = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    refund_tender = table.Column<int>(type: "INTEGER", nullable: false),
                    rounding = table.Column<long>(type: "INTEGER", nullable: false),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_number = table.Column<string>(type: "TEXT", nullable: false),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    staff_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tax_total = table.Column<long>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_returns", x => x.id);
                    table.ForeignKey(
                        name: "FK_sale_returns_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_later_charge_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    charge_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    money_account_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    money_account_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    on_supplier_bill = table.Column<bool>(type: "INTEGER", nullable: false),
                    shift_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    tender = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_later_charge_items", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_later_charge_items_purchase_later_charges_charge_id",
                        column: x => x.charge_id,
                        principalTable: "purchase_later_charges",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "purchase_later_charge_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    base_unit_code = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    charge_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    on_hand_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    receipt_line_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    received_base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    share = table.Column<long>(type: "INTEGER", nullable: false),
                    to_cost_of_sales = table.Column<long>(type: "INTEGER", nullable: false),
                    to_stock = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_later_charge_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_purchase_later_charge_lines_purchase_later_charges_charge_id",
                        column: x => x.charge_id,
                        principalTable: "purchase_later_charges",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "gateway_settlement_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    settlement_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    line_no = table.Column<int>(type: "INTEGER", nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    reference = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    amount = table.Column<long>(type: "INTEGER", nullable: false),
                    fee = table.Column<long>(type: "INTEGER", nullable: false),
                    fee_tax = table.Column<long>(type: "INTEGER", nullable: false),
                    transaction_date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    payment_intent_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_number = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    expected = table.Column<long>(type: "INTEGER", nullable: false),
                    clearing_account_code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    match = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    match_reason = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_gateway_settlement_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_gateway_settlement_lines_gateway_settlements_settlement_id",
                        column: x => x.settlement_id,
                        principalTable: "gateway_settlements",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_gateway_settlement_lines_payment_intents_payment_intent_id",
                        column: x => x.payment_intent_id,
                        principalTable: "payment_intents",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "fiscal_documents",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    environment = table.Column<string>(type: "TEXT", nullable: true),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    last_message = table.Column<string>(type: "TEXT", nullable: true),
                    mode = table.Column<int>(type: "INTEGER", nullable: false),
                    next_attempt_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    payload_json = table.Column<string>(type: "TEXT", nullable: false),
                    pos_fee = table.Column<long>(type: "INTEGER", nullable: false),
                    pos_id = table.Column<string>(type: "TEXT", nullable: false),
                    provider_reference = table.Column<string>(type: "TEXT", nullable: true),
                    route = table.Column<int>(type: "INTEGER", nullable: false),
                    sale_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    sale_number = table.Column<string>(type: "TEXT", nullable: false),
                    sale_return_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    seller_ntn = table.Column<string>(type: "TEXT", nullable: true),
                    seller_strn = table.Column<string>(type: "TEXT", nullable: true),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usin = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_documents", x => x.id);
                    table.ForeignKey(
                        name: "FK_fiscal_documents_sale_returns_sale_return_id",
                        column: x => x.sale_return_id,
                        principalTable: "sale_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_fiscal_documents_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sale_return_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    base_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    cost = table.Column<long>(type: "INTEGER", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    net = table.Column<long>(type: "INTEGER", nullable: false),
                    price_reason = table.Column<string>(type: "TEXT", nullable: true),
                    product_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    restock_state = table.Column<int>(type: "INTEGER", nullable: false),
                    return_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    sale_line_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    tax = table.Column<long>(type: "INTEGER", nullable: false),
                    unit_code = table.Column<string>(type: "TEXT", nullable: false),
                    unit_qty = table.Column<long>(type: "INTEGER", nullable: false),
                    urdu_name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_return_lines", x => x.id);
                    table.ForeignKey(
                        name: "FK_sale_return_lines_sale_lines_sale_line_id",
                        column: x => x.sale_line_id,
                        principalTable: "sale_lines",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sale_return_lines_sale_returns_return_id",
                        column: x => x.return_id,
                        principalTable: "sale_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "fiscal_attempts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    attempt_no = table.Column<int>(type: "INTEGER", nullable: false),
                    document_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    finished_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    message = table.Column<string>(type: "TEXT", nullable: false),
                    outcome = table.Column<string>(type: "TEXT", nullable: false),
                    started_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_attempts", x => x.id);
                    table.ForeignKey(
                        name: "FK_fiscal_attempts_fiscal_documents_document_id",
                        column: x => x.document_id,
                        principalTable: "fiscal_documents",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_accounts_code",
                table: "accounts",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_audit_entries_entity_type_entity_id",
                table: "audit_entries",
                columns: new[] { "entity_type", "entity_id" });

            migrationBuilder.CreateIndex(
                name: "ix_billing_scale_items_product_id",
                table: "billing_scale_items",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ux_billing_scale_items_scale_plu",
                table: "billing_scale_items",
                columns: new[] { "scale_id", "plu" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_billing_scale_records_business_date",
                table: "billing_scale_records",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_billing_scale_records_document_id",
                table: "billing_scale_records",
                column: "document_id");

            migrationBuilder.CreateIndex(
                name: "ix_billing_scale_records_scale_id_plu",
                table: "billing_scale_records",
                columns: new[] { "scale_id", "plu" });

            migrationBuilder.CreateIndex(
                name: "ix_billing_scale_records_scale_id_status",
                table: "billing_scale_records",
                columns: new[] { "scale_id", "status" });

            migrationBuilder.CreateIndex(
                name: "ux_billing_scale_records_scale_epoch_no",
                table: "billing_scale_records",
                columns: new[] { "scale_id", "epoch", "record_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_billing_scales_counter_id",
                table: "billing_scales",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_billing_scales_tenant_id_branch_id",
                table: "billing_scales",
                columns: new[] { "tenant_id", "branch_id" });

            migrationBuilder.CreateIndex(
                name: "ix_branch_transfer_lines_product_id",
                table: "branch_transfer_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_branch_transfer_lines_transfer_id",
                table: "branch_transfer_lines",
                column: "transfer_id");

            migrationBuilder.CreateIndex(
                name: "ix_branch_transfers_command_id",
                table: "branch_transfers",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_branch_transfers_tenant_id_number",
                table: "branch_transfers",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_branches_slug",
                table: "branches",
                column: "slug",
                unique: true,
                filter: "slug <> ''");

            migrationBuilder.CreateIndex(
                name: "ix_brands_tenant_id_name",
                table: "brands",
                columns: new[] { "tenant_id", "name" });

            migrationBuilder.CreateIndex(
                name: "ix_cash_movements_business_date",
                table: "cash_movements",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_cash_movements_command_id",
                table: "cash_movements",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_cash_movements_tenant_id_number",
                table: "cash_movements",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_cloud_backup_uploads_file_name",
                table: "cloud_backup_uploads",
                column: "file_name");

            migrationBuilder.CreateIndex(
                name: "ix_cloud_backup_uploads_state",
                table: "cloud_backup_uploads",
                column: "state");

            migrationBuilder.CreateIndex(
                name: "ix_contract_prices_customer_id_product_unit_id",
                table: "contract_prices",
                columns: new[] { "customer_id", "product_unit_id" });

            migrationBuilder.CreateIndex(
                name: "ix_contract_prices_product_unit_id",
                table: "contract_prices",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_counters_branch_id_code",
                table: "counters",
                columns: new[] { "branch_id", "code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_crash_reports_fingerprint_source",
                table: "crash_reports",
                columns: new[] { "fingerprint", "source" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_crash_reports_last_seen_at_utc",
                table: "crash_reports",
                column: "last_seen_at_utc");

            migrationBuilder.CreateIndex(
                name: "ix_customer_groups_tenant_id_name",
                table: "customer_groups",
                columns: new[] { "tenant_id", "name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_customer_order_lines_order_id",
                table: "customer_order_lines",
                column: "order_id");

            migrationBuilder.CreateIndex(
                name: "ix_customer_order_lines_product_id",
                table: "customer_order_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_customer_orders_command_id",
                table: "customer_orders",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_customer_orders_status_customer_id",
                table: "customer_orders",
                columns: new[] { "status", "customer_id" });

            migrationBuilder.CreateIndex(
                name: "ix_customer_orders_tenant_id_number",
                table: "customer_orders",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_customers_group_id",
                table: "customers",
                column: "group_id");

            migrationBuilder.CreateIndex(
                name: "ix_customers_price_list_id",
                table: "customers",
                column: "price_list_id");

            migrationBuilder.CreateIndex(
                name: "ix_customers_tenant_id_mobile",
                table: "customers",
                columns: new[] { "tenant_id", "mobile" },
                unique: true,
                filter: "deleted_at IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_devices_token_hash",
                table: "devices",
                column: "token_hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_document_drafts_created_by",
                table: "document_drafts",
                column: "created_by");

            migrationBuilder.CreateIndex(
                name: "ix_document_drafts_tenant_id_kind",
                table: "document_drafts",
                columns: new[] { "tenant_id", "kind" });

            migrationBuilder.CreateIndex(
                name: "ix_expense_categories_code",
                table: "expense_categories",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_fiscal_attempts_document_id_attempt_no",
                table: "fiscal_attempts",
                columns: new[] { "document_id", "attempt_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_fiscal_documents_sale_id",
                table: "fiscal_documents",
                column: "sale_id",
                unique: true,
                filter: "kind = 1");

            migrationBuilder.CreateIndex(
                name: "ix_fiscal_documents_sale_return_id",
                table: "fiscal_documents",
                column: "sale_return_id",
                unique: true,
                filter: "sale_return_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_fiscal_documents_status",
                table: "fiscal_documents",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ux_fiscal_documents_one_void_per_sale",
                table: "fiscal_documents",
                column: "sale_id",
                unique: true,
                filter: "kind = 3");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_notices_payment_intent_id",
                table: "gateway_notices",
                column: "payment_intent_id");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_notices_sequence",
                table: "gateway_notices",
                column: "sequence");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_notices_status",
                table: "gateway_notices",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlement_lines_payment_intent_id",
                table: "gateway_settlement_lines",
                column: "payment_intent_id");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlement_lines_settlement_id_line_no",
                table: "gateway_settlement_lines",
                columns: new[] { "settlement_id", "line_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlements_command_id",
                table: "gateway_settlements",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlements_settlement_date",
                table: "gateway_settlements",
                column: "settlement_date");

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlements_tenant_id_number",
                table: "gateway_settlements",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_gateway_settlements_tenant_id_provider_reference",
                table: "gateway_settlements",
                columns: new[] { "tenant_id", "provider", "reference" });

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

            migrationBuilder.CreateIndex(
                name: "ix_import_batches_command_id",
                table: "import_batches",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_import_batches_status",
                table: "import_batches",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ix_import_batches_tenant_id_number",
                table: "import_batches",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_import_row_results_batch_id_row",
                table: "import_row_results",
                columns: new[] { "batch_id", "row" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_import_row_results_entity_id",
                table: "import_row_results",
                column: "entity_id");

            migrationBuilder.CreateIndex(
                name: "ix_inbound_changes_sequence",
                table: "inbound_changes",
                column: "sequence");

            migrationBuilder.CreateIndex(
                name: "ix_inbound_changes_status_reported_at_utc",
                table: "inbound_changes",
                columns: new[] { "status", "reported_at_utc" });

            migrationBuilder.CreateIndex(
                name: "ix_incoming_transfer_lines_incoming_transfer_id",
                table: "incoming_transfer_lines",
                column: "incoming_transfer_id");

            migrationBuilder.CreateIndex(
                name: "ix_incoming_transfers_receive_command_id",
                table: "incoming_transfers",
                column: "receive_command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_incoming_transfers_status",
                table: "incoming_transfers",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ix_inventory_movements_business_date",
                table: "inventory_movements",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_inventory_movements_location_id",
                table: "inventory_movements",
                column: "location_id");

            migrationBuilder.CreateIndex(
                name: "ix_inventory_movements_product_id_occurred_at_utc",
                table: "inventory_movements",
                columns: new[] { "product_id", "occurred_at_utc" });

            migrationBuilder.CreateIndex(
                name: "ix_inventory_movements_source_type_source_id",
                table: "inventory_movements",
                columns: new[] { "source_type", "source_id" });

            migrationBuilder.CreateIndex(
                name: "ix_journal_entries_business_date",
                table: "journal_entries",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_journal_entries_source_type_source_id",
                table: "journal_entries",
                columns: new[] { "source_type", "source_id" });

            migrationBuilder.CreateIndex(
                name: "ix_journal_entries_tenant_id_number",
                table: "journal_entries",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_journal_lines_account_code_party_id",
                table: "journal_lines",
                columns: new[] { "account_code", "party_id" });

            migrationBuilder.CreateIndex(
                name: "ix_journal_lines_account_id",
                table: "journal_lines",
                column: "account_id");

            migrationBuilder.CreateIndex(
                name: "ix_journal_lines_entry_id",
                table: "journal_lines",
                column: "entry_id");

            migrationBuilder.CreateIndex(
                name: "ix_journal_lines_shift_id",
                table: "journal_lines",
                column: "shift_id");

            migrationBuilder.CreateIndex(
                name: "ix_label_prints_product_unit_id",
                table: "label_prints",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_label_prints_tenant_id_product_unit_id_printed_at_utc",
                table: "label_prints",
                columns: new[] { "tenant_id", "product_unit_id", "printed_at_utc" });

            migrationBuilder.CreateIndex(
                name: "ix_late_payment_charges_business_date",
                table: "late_payment_charges",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_late_payment_charges_command_id",
                table: "late_payment_charges",
                column: "command_id");

            migrationBuilder.CreateIndex(
                name: "ix_late_payment_charges_customer_id_source_id",
                table: "late_payment_charges",
                columns: new[] { "customer_id", "source_id" });

            migrationBuilder.CreateIndex(
                name: "ix_late_payment_charges_tenant_id_number",
                table: "late_payment_charges",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_manager_approvals_approved_by_staff_id",
                table: "manager_approvals",
                column: "approved_by_staff_id");

            migrationBuilder.CreateIndex(
                name: "ix_manager_approvals_document_type_document_id",
                table: "manager_approvals",
                columns: new[] { "document_type", "document_id" });

            migrationBuilder.CreateIndex(
                name: "ix_manager_approvals_requested_by_staff_id",
                table: "manager_approvals",
                column: "requested_by_staff_id");

            migrationBuilder.CreateIndex(
                name: "ix_missed_sales_tenant_id_business_date",
                table: "missed_sales",
                columns: new[] { "tenant_id", "business_date" });

            migrationBuilder.CreateIndex(
                name: "ix_money_account_openings_command_id",
                table: "money_account_openings",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_money_account_openings_money_account_id",
                table: "money_account_openings",
                column: "money_account_id");

            migrationBuilder.CreateIndex(
                name: "ix_money_account_openings_tenant_id_number",
                table: "money_account_openings",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_money_accounts_tenant_id_account_code",
                table: "money_accounts",
                columns: new[] { "tenant_id", "account_code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_money_accounts_tenant_id_kind",
                table: "money_accounts",
                columns: new[] { "tenant_id", "kind" });

            migrationBuilder.CreateIndex(
                name: "ix_number_series_tenant_id_branch_id_counter_id_document_type",
                table: "number_series",
                columns: new[] { "tenant_id", "branch_id", "counter_id", "document_type" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_outbox_events_branch_id_sequence",
                table: "outbox_events",
                columns: new[] { "branch_id", "sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_outbox_events_status",
                table: "outbox_events",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ix_party_opening_balances_command_id",
                table: "party_opening_balances",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_party_opening_balances_party_type_party_id",
                table: "party_opening_balances",
                columns: new[] { "party_type", "party_id" });

            migrationBuilder.CreateIndex(
                name: "ix_party_opening_balances_tenant_id_number",
                table: "party_opening_balances",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_party_payments_command_id",
                table: "party_payments",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_party_payments_party_type_party_id",
                table: "party_payments",
                columns: new[] { "party_type", "party_id" });

            migrationBuilder.CreateIndex(
                name: "ix_party_payments_shift_id",
                table: "party_payments",
                column: "shift_id");

            migrationBuilder.CreateIndex(
                name: "ix_party_payments_tenant_id_number",
                table: "party_payments",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_payment_allocations_party_type_party_id",
                table: "payment_allocations",
                columns: new[] { "party_type", "party_id" });

            migrationBuilder.CreateIndex(
                name: "ix_payment_allocations_payment_id_source_type_source_id",
                table: "payment_allocations",
                columns: new[] { "payment_id", "source_type", "source_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_bill_command_id",
                table: "payment_intents",
                column: "bill_command_id");

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_created_at_utc",
                table: "payment_intents",
                column: "created_at_utc");

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_idempotency_key",
                table: "payment_intents",
                column: "idempotency_key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_provider_reference",
                table: "payment_intents",
                column: "provider_reference");

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_sale_id",
                table: "payment_intents",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_settlement_id",
                table: "payment_intents",
                column: "settlement_id");

            migrationBuilder.CreateIndex(
                name: "ix_payment_intents_tenant_id_status",
                table: "payment_intents",
                columns: new[] { "tenant_id", "status" });

            migrationBuilder.CreateIndex(
                name: "ux_payment_intents_one_per_sale_payment",
                table: "payment_intents",
                column: "sale_payment_id",
                unique: true,
                filter: "sale_payment_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_price_list_items_price_list_id_product_unit_id",
                table: "price_list_items",
                columns: new[] { "price_list_id", "product_unit_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_price_list_items_product_id",
                table: "price_list_items",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_price_list_items_product_unit_id",
                table: "price_list_items",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_price_list_rules_brand_id",
                table: "price_list_rules",
                column: "brand_id");

            migrationBuilder.CreateIndex(
                name: "ix_price_list_rules_price_list_id",
                table: "price_list_rules",
                column: "price_list_id");

            migrationBuilder.CreateIndex(
                name: "ix_price_lists_tenant_id_name",
                table: "price_lists",
                columns: new[] { "tenant_id", "name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_print_jobs_document_type_document_id",
                table: "print_jobs",
                columns: new[] { "document_type", "document_id" });

            migrationBuilder.CreateIndex(
                name: "ix_product_barcodes_product_id",
                table: "product_barcodes",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_product_barcodes_code",
                table: "product_barcodes",
                column: "code");

            migrationBuilder.CreateIndex(
                name: "ix_product_prices_product_id",
                table: "product_prices",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_product_prices_product_unit_id_tier_effective_from",
                table: "product_prices",
                columns: new[] { "product_unit_id", "tier", "effective_from" });

            migrationBuilder.CreateIndex(
                name: "ix_product_units_product_id_code",
                table: "product_units",
                columns: new[] { "product_id", "code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_products_brand_id",
                table: "products",
                column: "brand_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_tenant_id_needs_review",
                table: "products",
                columns: new[] { "tenant_id", "needs_review" });

            migrationBuilder.CreateIndex(
                name: "ix_products_tenant_id_scale_item_code",
                table: "products",
                columns: new[] { "tenant_id", "scale_item_code" });

            migrationBuilder.CreateIndex(
                name: "ix_products_tenant_id_sku",
                table: "products",
                columns: new[] { "tenant_id", "sku" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_products_title",
                table: "products",
                column: "title");

            migrationBuilder.CreateIndex(
                name: "ix_promotion_products_product_id",
                table: "promotion_products",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_promotions_tenant_id_is_active_ends_on",
                table: "promotions",
                columns: new[] { "tenant_id", "is_active", "ends_on" });

            migrationBuilder.CreateIndex(
                name: "ix_purchase_charges_receipt_id",
                table: "purchase_charges",
                column: "receipt_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_items_charge_id_line_no",
                table: "purchase_later_charge_items",
                columns: new[] { "charge_id", "line_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_lines_charge_id_line_no",
                table: "purchase_later_charge_lines",
                columns: new[] { "charge_id", "line_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charge_lines_receipt_line_id",
                table: "purchase_later_charge_lines",
                column: "receipt_line_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_command_id",
                table: "purchase_later_charges",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_receipt_id",
                table: "purchase_later_charges",
                column: "receipt_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_later_charges_tenant_id_number",
                table: "purchase_later_charges",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_order_lines_order_id",
                table: "purchase_order_lines",
                column: "order_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_order_lines_product_id",
                table: "purchase_order_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_order_lines_product_unit_id",
                table: "purchase_order_lines",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_orders_command_id",
                table: "purchase_orders",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_orders_supplier_id_status",
                table: "purchase_orders",
                columns: new[] { "supplier_id", "status" });

            migrationBuilder.CreateIndex(
                name: "ix_purchase_orders_tenant_id_number",
                table: "purchase_orders",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipt_lines_product_id",
                table: "purchase_receipt_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipt_lines_product_unit_id",
                table: "purchase_receipt_lines",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipt_lines_receipt_id",
                table: "purchase_receipt_lines",
                column: "receipt_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipts_command_id",
                table: "purchase_receipts",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipts_purchase_order_id",
                table: "purchase_receipts",
                column: "purchase_order_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipts_supplier_id",
                table: "purchase_receipts",
                column: "supplier_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_receipts_tenant_id_number",
                table: "purchase_receipts",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_supplier_changes_command_id",
                table: "purchase_supplier_changes",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_purchase_supplier_changes_from_supplier_id",
                table: "purchase_supplier_changes",
                column: "from_supplier_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_supplier_changes_receipt_id",
                table: "purchase_supplier_changes",
                column: "receipt_id");

            migrationBuilder.CreateIndex(
                name: "ix_purchase_supplier_changes_to_supplier_id",
                table: "purchase_supplier_changes",
                column: "to_supplier_id");

            migrationBuilder.CreateIndex(
                name: "ix_quantity_breaks_product_id",
                table: "quantity_breaks",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_quantity_breaks_product_unit_id",
                table: "quantity_breaks",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_recovery_items_event_id",
                table: "recovery_items",
                column: "event_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_recovery_items_sequence",
                table: "recovery_items",
                column: "sequence");

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_product_id",
                table: "sale_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_product_unit_id",
                table: "sale_lines",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_sale_id",
                table: "sale_lines",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_payments_sale_id",
                table: "sale_payments",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ux_sale_payments_one_per_payment_intent",
                table: "sale_payments",
                column: "payment_intent_id",
                unique: true,
                filter: "payment_intent_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_sale_return_lines_return_id",
                table: "sale_return_lines",
                column: "return_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_return_lines_sale_line_id",
                table: "sale_return_lines",
                column: "sale_line_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_returns_business_date",
                table: "sale_returns",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_sale_returns_command_id",
                table: "sale_returns",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sale_returns_sale_id",
                table: "sale_returns",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_returns_tenant_id_number",
                table: "sale_returns",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sales_business_date",
                table: "sales",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_sales_command_id",
                table: "sales",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sales_counter_id",
                table: "sales",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_customer_id",
                table: "sales",
                column: "customer_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_order_id",
                table: "sales",
                column: "order_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_shift_id",
                table: "sales",
                column: "shift_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_tenant_id_number",
                table: "sales",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_shifts_one_open_per_counter",
                table: "shifts",
                column: "counter_id",
                unique: true,
                filter: "status = 1");

            migrationBuilder.CreateIndex(
                name: "ix_sms_reminders_command_id",
                table: "sms_reminders",
                column: "command_id");

            migrationBuilder.CreateIndex(
                name: "ix_sms_reminders_customer_id_requested_on",
                table: "sms_reminders",
                columns: new[] { "customer_id", "requested_on" });

            migrationBuilder.CreateIndex(
                name: "ix_sms_reminders_requested_at_utc",
                table: "sms_reminders",
                column: "requested_at_utc");

            migrationBuilder.CreateIndex(
                name: "ix_sms_reminders_status_next_attempt_at_utc",
                table: "sms_reminders",
                columns: new[] { "status", "next_attempt_at_utc" });

            migrationBuilder.CreateIndex(
                name: "ix_staff_tenant_id_username",
                table: "staff",
                columns: new[] { "tenant_id", "username" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_staff_credential_history_staff_id_kind_replaced_at_utc",
                table: "staff_credential_history",
                columns: new[] { "staff_id", "kind", "replaced_at_utc" });

            migrationBuilder.CreateIndex(
                name: "ix_staff_pc_rules_device_id",
                table: "staff_pc_rules",
                column: "device_id");

            migrationBuilder.CreateIndex(
                name: "ix_staff_sessions_device_id",
                table: "staff_sessions",
                column: "device_id");

            migrationBuilder.CreateIndex(
                name: "ix_staff_sessions_token_hash",
                table: "staff_sessions",
                column: "token_hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustment_lines_adjustment_id",
                table: "stock_adjustment_lines",
                column: "adjustment_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustment_lines_corrects_line_id",
                table: "stock_adjustment_lines",
                column: "corrects_line_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustment_lines_product_id",
                table: "stock_adjustment_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustment_lines_product_unit_id",
                table: "stock_adjustment_lines",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustments_business_date",
                table: "stock_adjustments",
                column: "business_date");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustments_command_id",
                table: "stock_adjustments",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustments_corrects_adjustment_id",
                table: "stock_adjustments",
                column: "corrects_adjustment_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_adjustments_tenant_id_number",
                table: "stock_adjustments",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_balances_product_id",
                table: "stock_balances",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_count_lines_count_id_product_id",
                table: "stock_count_lines",
                columns: new[] { "count_id", "product_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_count_lines_product_id",
                table: "stock_count_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_count_lots_count_line_id_lot_key",
                table: "stock_count_lots",
                columns: new[] { "count_line_id", "lot_key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_counts_command_id",
                table: "stock_counts",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_counts_tenant_id_number",
                table: "stock_counts",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_lot_id",
                table: "stock_lot_moves",
                column: "lot_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_source_line_id",
                table: "stock_lot_moves",
                column: "source_line_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_lot_moves_source_type_source_id",
                table: "stock_lot_moves",
                columns: new[] { "source_type", "source_id" });

            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_expiry_date",
                table: "stock_lots",
                column: "expiry_date");

            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_location_id_product_id_state_lot_key",
                table: "stock_lots",
                columns: new[] { "location_id", "product_id", "state", "lot_key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_lots_product_id_state",
                table: "stock_lots",
                columns: new[] { "product_id", "state" });

            migrationBuilder.CreateIndex(
                name: "ix_stock_transfer_lines_product_id",
                table: "stock_transfer_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_transfer_lines_transfer_id",
                table: "stock_transfer_lines",
                column: "transfer_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_transfers_command_id",
                table: "stock_transfers",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_transfers_tenant_id_number",
                table: "stock_transfers",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_credit_notes_command_id",
                table: "supplier_credit_notes",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_credit_notes_return_id",
                table: "supplier_credit_notes",
                column: "return_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_credit_notes_tenant_id_number",
                table: "supplier_credit_notes",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_from_receipt_id",
                table: "supplier_return_lines",
                column: "from_receipt_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_product_id",
                table: "supplier_return_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_product_unit_id",
                table: "supplier_return_lines",
                column: "product_unit_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_return_id",
                table: "supplier_return_lines",
                column: "return_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_returns_command_id",
                table: "supplier_returns",
                column: "command_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_returns_supplier_id",
                table: "supplier_returns",
                column: "supplier_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_returns_tenant_id_number",
                table: "supplier_returns",
                columns: new[] { "tenant_id", "number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_suppliers_tenant_id_name",
                table: "suppliers",
                columns: new[] { "tenant_id", "name" });

            migrationBuilder.CreateIndex(
                name: "ix_tax_profiles_tenant_id_effective_from",
                table: "tax_profiles",
                columns: new[] { "tenant_id", "effective_from" });

            migrationBuilder.CreateIndex(
                name: "ix_transfer_item_maps_local_product_id",
                table: "transfer_item_maps",
                column: "local_product_id");

            migrationBuilder.CreateIndex(
                name: "ix_transfer_item_maps_tenant_id_from_store_branch_id_sender_product_id",
                table: "transfer_item_maps",
                columns: new[] { "tenant_id", "from_store_branch_id", "sender_product_id" },
                unique: true);

            // Product search (SqliteProductSearch): each product keeps one rowid in the FTS5 table.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS product_search_keys (search_rowid INTEGER PRIMARY KEY AUTOINCREMENT, product_id TEXT NOT NULL UNIQUE);");
            migrationBuilder.Sql(SqliteProductSearch.CreateTableSql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP TABLE IF EXISTS product_search_keys;");

            migrationBuilder.Sql("DROP TABLE IF EXISTS product_search;");

            migrationBuilder.DropTable(
                name: "audit_entries");

            migrationBuilder.DropTable(
                name: "billing_scale_items");

            migrationBuilder.DropTable(
                name: "billing_scale_records");

            migrationBuilder.DropTable(
                name: "branch_transfer_lines");

            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "cash_movements");

            migrationBuilder.DropTable(
                name: "cloud_announcements");

            migrationBuilder.DropTable(
                name: "cloud_backup_uploads");

            migrationBuilder.DropTable(
                name: "command_records");

            migrationBuilder.DropTable(
                name: "contract_prices");

            migrationBuilder.DropTable(
                name: "crash_reports");

            migrationBuilder.DropTable(
                name: "customer_groups");

            migrationBuilder.DropTable(
                name: "customer_order_lines");

            migrationBuilder.DropTable(
                name: "document_drafts");

            migrationBuilder.DropTable(
                name: "expense_categories");

            migrationBuilder.DropTable(
                name: "fiscal_attempts");

            migrationBuilder.DropTable(
                name: "gateway_notices");

            migrationBuilder.DropTable(
                name: "gateway_settlement_lines");

            migrationBuilder.DropTable(
                name: "held_bills");

            migrationBuilder.DropTable(
                name: "import_batches");

            migrationBuilder.DropTable(
                name: "import_row_results");

            migrationBuilder.DropTable(
                name: "inbound_changes");

            migrationBuilder.DropTable(
                name: "incoming_transfer_lines");

            migrationBuilder.DropTable(
                name: "inventory_movements");

            migrationBuilder.DropTable(
                name: "journal_lines");

            migrationBuilder.DropTable(
                name: "label_prints");

            migrationBuilder.DropTable(
                name: "late_payment_charges");

            migrationBuilder.DropTable(
                name: "manager_approvals");

            migrationBuilder.DropTable(
                name: "missed_sales");

            migrationBuilder.DropTable(
                name: "money_account_openings");

            migrationBuilder.DropTable(
                name: "notification_reads");

            migrationBuilder.DropTable(
                name: "number_series");

            migrationBuilder.DropTable(
                name: "outbox_events");

            migrationBuilder.DropTable(
                name: "party_opening_balances");

            migrationBuilder.DropTable(
                name: "payment_allocations");

            migrationBuilder.DropTable(
                name: "peer_branches");

            migrationBuilder.DropTable(
                name: "price_list_items");

            migrationBuilder.DropTable(
                name: "price_list_rules");

            migrationBuilder.DropTable(
                name: "print_jobs");

            migrationBuilder.DropTable(
                name: "product_barcodes");

            migrationBuilder.DropTable(
                name: "product_prices");

            migrationBuilder.DropTable(
                name: "promotion_products");

            migrationBuilder.DropTable(
                name: "purchase_charges");

            migrationBuilder.DropTable(
                name: "purchase_later_charge_items");

            migrationBuilder.DropTable(
                name: "purchase_later_charge_lines");

            migrationBuilder.DropTable(
                name: "purchase_order_lines");

            migrationBuilder.DropTable(
                name: "purchase_receipt_lines");

            migrationBuilder.DropTable(
                name: "purchase_supplier_changes");

            migrationBuilder.DropTable(
                name: "quantity_breaks");

            migrationBuilder.DropTable(
                name: "receipt_logos");

            migrationBuilder.DropTable(
                name: "recovery_items");

            migrationBuilder.DropTable(
                name: "role_settings");

            migrationBuilder.DropTable(
                name: "sale_payments");

            migrationBuilder.DropTable(
                name: "sale_return_lines");

            migrationBuilder.DropTable(
                name: "settings_links");

            migrationBuilder.DropTable(
                name: "sms_reminders");

            migrationBuilder.DropTable(
                name: "staff_credential_history");

            migrationBuilder.DropTable(
                name: "staff_pc_rules");

            migrationBuilder.DropTable(
                name: "staff_sessions");

            migrationBuilder.DropTable(
                name: "stock_adjustment_lines");

            migrationBuilder.DropTable(
                name: "stock_balances");

            migrationBuilder.DropTable(
                name: "stock_count_lots");

            migrationBuilder.DropTable(
                name: "stock_lot_moves");

            migrationBuilder.DropTable(
                name: "stock_transfer_lines");

            migrationBuilder.DropTable(
                name: "store_settings");

            migrationBuilder.DropTable(
                name: "supplier_credit_notes");

            migrationBuilder.DropTable(
                name: "supplier_return_lines");

            migrationBuilder.DropTable(
                name: "tax_profiles");

            migrationBuilder.DropTable(
                name: "tenants");

            migrationBuilder.DropTable(
                name: "transfer_item_maps");

            migrationBuilder.DropTable(
                name: "billing_scales");

            migrationBuilder.DropTable(
                name: "branch_transfers");

            migrationBuilder.DropTable(
                name: "customer_orders");

            migrationBuilder.DropTable(
                name: "fiscal_documents");

            migrationBuilder.DropTable(
                name: "gateway_settlements");

            migrationBuilder.DropTable(
                name: "payment_intents");

            migrationBuilder.DropTable(
                name: "incoming_transfers");

            migrationBuilder.DropTable(
                name: "accounts");

            migrationBuilder.DropTable(
                name: "journal_entries");

            migrationBuilder.DropTable(
                name: "money_accounts");

            migrationBuilder.DropTable(
                name: "party_payments");

            migrationBuilder.DropTable(
                name: "promotions");

            migrationBuilder.DropTable(
                name: "purchase_later_charges");

            migrationBuilder.DropTable(
                name: "purchase_orders");

            migrationBuilder.DropTable(
                name: "sale_lines");

            migrationBuilder.DropTable(
                name: "devices");

            migrationBuilder.DropTable(
                name: "staff");

            migrationBuilder.DropTable(
                name: "stock_adjustments");

            migrationBuilder.DropTable(
                name: "locations");

            migrationBuilder.DropTable(
                name: "stock_count_lines");

            migrationBuilder.DropTable(
                name: "stock_lots");

            migrationBuilder.DropTable(
                name: "stock_transfers");

            migrationBuilder.DropTable(
                name: "supplier_returns");

            migrationBuilder.DropTable(
                name: "sale_returns");

            migrationBuilder.DropTable(
                name: "purchase_receipts");

            migrationBuilder.DropTable(
                name: "product_units");

            migrationBuilder.DropTable(
                name: "stock_counts");

            migrationBuilder.DropTable(
                name: "sales");

            migrationBuilder.DropTable(
                name: "suppliers");

            migrationBuilder.DropTable(
                name: "products");

            migrationBuilder.DropTable(
                name: "customers");

            migrationBuilder.DropTable(
                name: "shifts");

            migrationBuilder.DropTable(
                name: "brands");

            migrationBuilder.DropTable(
                name: "price_lists");

            migrationBuilder.DropTable(
                name: "counters");
        }
    }
}
