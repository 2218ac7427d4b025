#nullable enable

using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Store identity + selector data + Cloud + Fiscal states for the local server. Served
/// straight from the seeded catalog and <c>store_settings</c> / <c>cloud_link</c> /
/// <c>fiscal_terminal</c> — no fabricated values and no per-request cloud round-trip.
/// </summary>
/// <remarks>
/// The grown store-settings fields default to <c>null</c> so a host that predates a field
/// still serialises the rest; production always supplies a value, and the Settings UI shims
/// any <c>null</c> onto its shipped default (NULL==shipped).
/// </remarks>
public sealed record StoreInfoDto(
    Guid TenantId,
    string BusinessName,
    Guid BranchId,
    string BranchCode,
    string BranchName,
    string Address,
    string Phone,
    Guid LocationId,
    IReadOnlyList<CounterDto> Counters,
    int AuthorityEpoch,
    DateOnly BusinessDate,
    string ReceiptHeader,
    string ReceiptFooter,
    CloudStatusDto Cloud,
    FiscalStatusDto Fiscal,
    // store_settings.licence_* — the durable copy of the LICENSE ENTITLEMENT (devices +
    // modules + lifetime). Null when the branch has no activated licence.
    LicenceDto? Licence = null,
    ReceiptSettingsDto? Receipt = null,
    BusinessProfileDto? Business = null,
    SecuritySettingsDto? Security = null,
    StorePresetDto? Preset = null,
    PaymentSettingsDto? Payments = null,
    SalesSettingsDto? Sales = null,
    CashSettingsDto? Cash = null,
    AlertSettingsDto? Alerts = null,
    IReadOnlyList<MoneyAccountDto>? MoneyAccounts = null,
    IReadOnlyList<RoleDiscountLimitDto>? DiscountLimits = null,
    BillNumberSettingsDto? BillNumbers = null,
    WalkInSettingsDto? WalkIn = null,
    PriceModeSettingsDto? PriceMode = null,
    HeldBillSettingsDto? HeldBills = null,
    KhataSettingsDto? Khata = null,
    StatementSettingsDto? Statements = null,
    LabelSettingsDto? Labels = null,
    BarcodeRulesDto? Barcodes = null,
    ItemDefaultsDto? ItemDefaults = null,
    ExpirySettingsDto? Expiry = null,
    BuyingSettingsDto? Buying = null,
    PurchaseNumberSettingsDto? PurchaseNumbers = null,
    TransferSettingsDto? Transfers = null,
    BusinessDaySettingsDto? BusinessDay = null,
    DocumentSettingsDto? Documents = null,        // store_settings.doc_* — v19 (now incl. invoice_format)
    OpeningHoursDto? OpeningHours = null,          // store_settings.open_* — v19
    SignInPolicyDto? SignIn = null,                // store_settings.signin_* — v19
    PcAccessSettingsDto? PcAccess = null,          // store_settings.pcaccess_* (ALLOW OWN-PC SIGN-IN) — v20
    BackupSettingsDto? BackupSchedule = null,      // store_settings.backup_schedule — v20
    SyncSettingsDto? Sync = null,                  // store_settings.sync_* — v21
    DisplaySettingsDto? Display = null,            // store_settings.display_* — v21
    QuickAddSettingsDto? QuickAdd = null,          // store_settings.quickadd_* — v21
    TaxPricesSettingsDto? TaxPrices = null,        // store_settings.taxprices_* — v21
    IReadOnlyList<CustomerGroupDto>? CustomerGroups = null, // store_settings.customer_groups_json — v21
    LateChargeSettingsDto? LateCharges = null,     // store_settings.latecharge_* — v21
    SmsReminderSettingsDto? SmsReminders = null,   // store_settings.smsremind_* — v21
    RestoreNoticeDto? Restore = null,              // store_settings.restore_notice — v22
    int? BillingScales = null);                    // cloud_link.billing_scales — v26
