/*
 * Holds the store's local configuration and status as one flat object: receipt layout, document
 * numbering, cash, credit, backups, sync, restore, licensing and sign-in rules. Many setting
 * groups end in an integer *Version field that starts at 1 and sits beside the fields it covers.
 * Choice-like settings are strings with text defaults such as "block" or "oldest_first", and lists
 * are held as JSON text, so callers must parse and check them. IsPaired is the only computed
 * member.
 */
namespace PriveLio.Domain.Store;

public sealed class StoreSettings
{
    /// <summary>
    /// Starts at 1 rather than the int default of 0.
    /// </summary>
    public int Id { get; set; } = 1;
    /// <summary>
    /// True only when both CloudUrl and DeviceTokenProtected are non-null. CloudTenantId and
    /// CloudBranchId are not checked, and an empty string still counts as set.
    /// </summary>
    public bool IsPaired => CloudUrl != null && DeviceTokenProtected != null;
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid DefaultLocationId { get; set; }
    public Guid StoreHostDeviceId { get; set; }
    public int AuthorityEpoch { get; set; } = 1;
    /// <summary>
    /// New instances start with negative stock disallowed.
    /// </summary>
    public NegativeStockPolicy NegativeStockPolicy { get; set; } = NegativeStockPolicy.Disallow;
    public string ReceiptHeader { get; set; } = string.Empty;
    public string ReceiptFooter { get; set; } = "Thank you for shopping with us.";
    /// <summary>
    /// The paper width defaults to 80 mm while ReceiptCharsPerLine stays at 0. Nothing in this
    /// class derives one from the other.
    /// </summary>
    public int ReceiptPaperWidthMm { get; set; } = 80;
    public int ReceiptCharsPerLine { get; set; }
    public int ReceiptCopies { get; set; } = 1;
    public int ReceiptFeedLines { get; set; } = 4;
    public bool ReceiptAutoPrint { get; set; } = true;
    public bool ReceiptAutoCut { get; set; } = true;
    public bool ReceiptOpenDrawer { get; set; } = true;
    public bool ReceiptShowCashier { get; set; } = true;
    public bool ReceiptShowCustomer { get; set; } = true;
    public bool ReceiptShowSavings { get; set; } = true;
    public bool ReceiptShowBarcode { get; set; } = true;
    public string? ReceiptHeaderNote { get; set; }
    public bool ReceiptShowNtn { get; set; }
    public string? ReceiptReturnPolicy { get; set; }
    public bool ReceiptShowCustomerBalance { get; set; }
    /// <summary>
    /// ReceiptLogo carries its own Hash, Width and Height. These nullable copies are not kept in
    /// step with it by this class.
    /// </summary>
    public bool ReceiptShowLogo { get; set; }
    public string? ReceiptLogoHash { get; set; }
    public int? ReceiptLogoWidth { get; set; }
    public int? ReceiptLogoHeight { get; set; }
    /// <summary>
    /// Rounding is stored as text, default "1", so readers must parse it before doing any
    /// arithmetic.
    /// </summary>
    public string CashRounding { get; set; } = "1";
    public string ReceiptLanguage { get; set; } = "en";
    public string ReceiptItemNames { get; set; } = "english";
    public string ReceiptFontSize { get; set; } = "normal";
    public int ProfileVersion { get; set; } = 1;
    public int ReceiptVersion { get; set; } = 1;
    public int BusinessVersion { get; set; } = 1;
    /// <summary>
    /// JSON list fields default to "[]", an empty array, so they parse to empty lists.
    /// GatewaysJson, OpeningHoursJson and EntitlementKeysJson start as null instead and need a null
    /// check.
    /// </summary>
    public string ScaleLabelsJson { get; set; } = "[]";
    public string? LabelDefaultLayout { get; set; }
    public string LabelLayoutsJson { get; set; } = "[]";
    public int LabelLayoutsVersion { get; set; } = 1;
    /// <summary>
    /// Defaults to the general store code, the same preset StorePresets.For falls back to. An unset
    /// value and an unknown one therefore both resolve to the general store.
    /// </summary>
    public string Preset { get; set; } = StorePresets.GeneralStore;
    public int PresetVersion { get; set; } = 1;
    public bool ShowAllFeatures { get; set; }
    public int ScaleLabelsVersion { get; set; } = 1;
    /// <summary>
    /// The defaults are 120 minutes (two hours) here and 480 minutes (eight hours) for the counter.
    /// </summary>
    public int IdleMinutes { get; set; } = 120;
    public int CounterIdleMinutes { get; set; } = 480;
    public int SecurityVersion { get; set; } = 1;
    public bool CrashReportsSend { get; set; } = true;
    public int CrashReportsVersion { get; set; } = 1;
    public string? SettingsSnapshotHash { get; set; }
    public string? SettingsSnapshotQueue { get; set; }
    public DateTime? SettingsSnapshotAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string TendersJson { get; set; } = "[]";
    public int PaymentsVersion { get; set; } = 1;
    public decimal MaxDiscountPercent { get; set; } = 10;
    public int SalesSettingsVersion { get; set; } = 1;
    public string WalkInName { get; set; } = "Walk-in customer";
    /// <summary>
    /// Buyer details default to "off", and the amount they are required from stays null until set.
    /// </summary>
    public string WalkInBuyerDetails { get; set; } = "off";
    public decimal? WalkInBuyerRequiredFrom { get; set; }
    public bool CustomerRequired { get; set; }
    public bool WholesaleNeedsCustomer { get; set; }
    public int WalkInVersion { get; set; } = 1;
    public string PriceMode { get; set; } = "retail";
    public int PriceModeVersion { get; set; } = 1;
    public string HeldBillsSeenBy { get; set; } = "this_counter";
    public string HeldBillsNote { get; set; } = "optional";
    public string HeldBillsPolicy { get; set; } = "keep";
    public int? HeldBillsMaxPerCounter { get; set; }
    public int? HeldBillsDiscardAfterHours { get; set; }
    public int HeldBillsVersion { get; set; } = 1;
    /// <summary>
    /// Patterns use the {branch}, {counter} and {seq} placeholders. Sales and returns differ only
    /// in the S or R before {seq}. Digits, scope and restart are held separately from the patterns.
    /// </summary>
    public string BillNumberPattern { get; set; } = "{branch}-{counter}-S{seq}";
    public string ReturnNumberPattern { get; set; } = "{branch}-{counter}-R{seq}";
    public int BillNumberDigits { get; set; } = 6;
    public string BillNumberScope { get; set; } = "counter";
    public string BillNumberRestart { get; set; } = "never";
    public int BillNumbersVersion { get; set; } = 1;
    public long NumberCarry { get; set; }
    public DateOnly? NumberCarryThrough { get; set; }
    public bool BlindClose { get; set; } = true;
    public bool CountByDenomination { get; set; } = true;
    public decimal? OpeningFloatDefault { get; set; }
    public int CashSettingsVersion { get; set; } = 1;
    /// <summary>
    /// Credit settings default to blocking sales over the limit, overdue handling off with no day
    /// count, and payments allocated oldest first.
    /// </summary>
    public string KhataOverLimit { get; set; } = "block";
    public string KhataOverdue { get; set; } = "off";
    public int? KhataOverdueDays { get; set; }
    public string PaymentAllocation { get; set; } = "oldest_first";
    public int KhataVersion { get; set; } = 1;
    public string StatementDetail { get; set; } = "lines";
    public string StatementShow { get; set; } = "all";
    public string StatementPaper { get; set; } = "a4";
    public bool StatementItems { get; set; }
    public string? StatementFooterNote { get; set; }
    public int StatementsVersion { get; set; } = 1;
    public bool AlertLowStock { get; set; } = true;
    public bool AlertNearExpiry { get; set; } = true;
    /// <summary>
    /// The near-expiry window defaults to 30 days. Low-stock, near-expiry and over-credit-limit
    /// alerts all start switched on.
    /// </summary>
    public int AlertNearExpiryDays { get; set; } = 30;
    public bool AlertOverCreditLimit { get; set; } = true;
    public int AlertsVersion { get; set; } = 1;
    public string? GatewaysJson { get; set; }
    /// <summary>
    /// GatewaySecretsProtected, BackupKeyProtected, DeviceTokenProtected and SmsApiKeyProtected are
    /// plain strings here. This class performs no protection or unprotection itself.
    /// </summary>
    public string? GatewaySecretsProtected { get; set; }
    public int GatewaysVersion { get; set; } = 1;
    public string SkuPrefix { get; set; } = "IT";
    public int SkuDigits { get; set; } = 6;
    public string OwnBarcode { get; set; } = "sku";
    public string OwnBarcodePrefix { get; set; } = "20";
    public string DuplicateBarcodes { get; set; } = "allow";
    public int BarcodeRulesVersion { get; set; } = 1;
    public decimal ItemDefaultTaxRate { get; set; }
    public decimal? ItemDefaultReorderQty { get; set; }
    public decimal? ItemDefaultReorderLooseQty { get; set; }
    public decimal? ItemDefaultRestockQty { get; set; }
    public decimal? ItemDefaultRestockLooseQty { get; set; }
    public int ItemDefaultsVersion { get; set; } = 1;
    public bool PricesIncludeTax { get; set; }
    public int TaxPricesVersion { get; set; } = 1;
    public string ExpiredSale { get; set; } = "allow";
    public int ExpiryVersion { get; set; } = 1;
    public string QuickAddMode { get; set; } = "off";
    public int QuickAddVersion { get; set; } = 1;
    public DateTime? StockLotsBuiltAtUtc { get; set; }
    public string LandedCostMethod { get; set; } = "value";
    public int? SupplierDefaultCreditDays { get; set; }
    public string? SupplierPaymentTender { get; set; }
    public bool SupplierReturnApproval { get; set; }
    public string SupplierReturnLimit { get; set; } = "off";
    public int? SupplierReturnLimitDays { get; set; }
    public int BuyingVersion { get; set; } = 1;
    /// <summary>
    /// Buying documents use only the {branch} and {seq} placeholders, with P, PR and PV marking
    /// purchases, supplier returns and supplier payments.
    /// </summary>
    public string PurchaseNumberPattern { get; set; } = "{branch}-P{seq}";
    public string SupplierReturnNumberPattern { get; set; } = "{branch}-PR{seq}";
    public string SupplierPaymentNumberPattern { get; set; } = "{branch}-PV{seq}";
    public int PurchaseNumberDigits { get; set; } = 6;
    public string PurchaseNumberRestart { get; set; } = "never";
    public int PurchaseNumbersVersion { get; set; } = 1;
    public int BusinessDayCutoffMinutes { get; set; }
    public int BusinessDayVersion { get; set; } = 1;
    public string DocumentLanguage { get; set; } = "en";
    /// <summary>
    /// This is a .NET custom format: two-digit day, two-digit month and four-digit year, joined by
    /// hyphens.
    /// </summary>
    public string DocumentDateFormat { get; set; } = "dd-MM-yyyy";
    public string DocumentNumberGrouping { get; set; } = "western";
    public int DocumentsVersion { get; set; } = 1;
    public string? OpeningHoursJson { get; set; }
    public int OpeningHoursVersion { get; set; } = 1;
    public bool TransferReceiveShort { get; set; } = true;
    public bool TransferSendApproval { get; set; }
    public decimal? TransferApprovalFrom { get; set; }
    public int TransfersVersion { get; set; } = 1;
    public string? LastUpdateFrom { get; set; }
    public string? LastUpdateTo { get; set; }
    public string? LastUpdateOutcome { get; set; }
    public DateTime? LastUpdateAtUtc { get; set; }
    public bool LastUpdateAutomatic { get; set; }
    public string? LastUpdateMessage { get; set; }
    public string UpdateMode { get; set; } = "manual";
    /// <summary>
    /// If these count minutes from midnight, 1380 is 23:00 and 300 is 05:00. The start is then
    /// later than the end, so the default window wraps past midnight, and any check must handle
    /// start greater than end.
    /// </summary>
    public int UpdateWindowStartMinutes { get; set; } = 1380;
    public int UpdateWindowEndMinutes { get; set; } = 300;
    public int UpdateSettingsVersion { get; set; } = 1;
    public int? BackupDailyAtMinutes { get; set; }
    public bool BackupOnShiftClose { get; set; }
    public int? BackupKeepCount { get; set; }
    public int? BackupKeepDays { get; set; }
    public string? BackupCopyTo { get; set; }
    /// <summary>
    /// The protected key, its salt and its iteration count are all nullable and start unset.
    /// </summary>
    public string? BackupKeyProtected { get; set; }
    public string? BackupKeySalt { get; set; }
    public int? BackupKeyIterations { get; set; }
    public DateTime? BackupPasswordSetAtUtc { get; set; }
    public DateTime? LastBackupAtUtc { get; set; }
    public string? LastBackupFile { get; set; }
    public string? LastBackupError { get; set; }
    public bool NumbersAdvancedOnRestore { get; set; }
    public long OutboxSequenceFloor { get; set; }
    public DateOnly? BooksClosedThrough { get; set; }
    public DateTime? LicenceClockHighWaterUtc { get; set; }
    public DateTime? RestoredAtUtc { get; set; }
    public long? RestoredOutboxMax { get; set; }
    /// <summary>
    /// RestoreFinishPending starts false. The finish time, actor and method stay null until
    /// something records them.
    /// </summary>
    public bool RestoreFinishPending { get; set; }
    public int RestoreMark { get; set; }
    public DateTime? RestoreFinishedAtUtc { get; set; }
    public string? RestoreFinishedBy { get; set; }
    public string? RestoreFinishedHow { get; set; }
    /// <summary>
    /// Recovery progress is tracked as a nullable state, start and finish times, a long sequence
    /// reached, and int counts of applied and listed items, all starting at zero or null.
    /// </summary>
    public string? RecoveryState { get; set; }
    public DateTime? RecoveryStartedAtUtc { get; set; }
    public DateTime? RecoveryFinishedAtUtc { get; set; }
    public long RecoveredThroughSequence { get; set; }
    public int RecoveryApplied { get; set; }
    public int RecoveryListed { get; set; }
    public string? RecoveryNote { get; set; }
    public string? RecoveryBy { get; set; }
    public DateTime? LastScheduledBackupAtUtc { get; set; }
    public long? LastBackupBytes { get; set; }
    public bool? LastBackupVerified { get; set; }
    public string? LastBackupVerifyNote { get; set; }
    public string? LastBackupCopyError { get; set; }
    public DateTime? LastBackupCopiedAtUtc { get; set; }
    public bool SyncPaused { get; set; }
    public DateTime? SyncPausedAtUtc { get; set; }
    public string? SyncPausedBy { get; set; }
    public bool SyncScheduleOn { get; set; }
    /// <summary>
    /// Read as minutes from midnight, the default pause runs from 540 (09:00) to 1260 (21:00) and
    /// does not wrap. Because SyncScheduleOn starts false, the pause is inactive until it is
    /// switched on.
    /// </summary>
    public int SyncPauseFromMinute { get; set; } = 540;
    public int SyncPauseToMinute { get; set; } = 1260;
    public DateTime? SyncResumedUntilUtc { get; set; }
    public int BackupWarnAfterDays { get; set; } = 2;
    /// <summary>
    /// CloudUrl and DeviceTokenProtected together decide IsPaired. The cloud tenant, branch and
    /// paired time are kept alongside them but are not part of that test.
    /// </summary>
    public string? CloudUrl { get; set; }
    public Guid? CloudTenantId { get; set; }
    public Guid? CloudBranchId { get; set; }
    public string? DeviceTokenProtected { get; set; }
    public DateTime? CloudPairedAtUtc { get; set; }
    public DateTime? LastSyncAtUtc { get; set; }
    public string? LastSyncError { get; set; }
    /// <summary>
    /// The cloud push, pull and gateway cursors are longs that start at 0.
    /// </summary>
    public long CloudLastContiguousSequence { get; set; }
    public long CloudPullSequence { get; set; }
    public long GatewayEventCursor { get; set; }
    public DateTime? CatalogPublishedAtUtc { get; set; }
    public string? EntitlementKeysJson { get; set; }
    /// <summary>
    /// An entitlement grant is kept as three separate strings: key id, payload and signature. The
    /// last check time and error are stored beside them.
    /// </summary>
    public string? EntitlementGrantKeyId { get; set; }
    public string? EntitlementGrantPayload { get; set; }
    public string? EntitlementGrantSignature { get; set; }
    public DateTime? EntitlementCheckedAtUtc { get; set; }
    public string? EntitlementError { get; set; }
    /// <summary>
    /// Sign-in defaults are an 8-character password minimum, a 4-digit PIN minimum with obvious
    /// PINs refused, no password or PIN history, and a lockout after 5 tries lasting 5 minutes.
    /// </summary>
    public int PasswordMinLength { get; set; } = 8;
    public bool PasswordLettersAndDigits { get; set; }
    public int? PasswordExpiryDays { get; set; }
    public DateTime? PasswordExpiryFromUtc { get; set; }
    public int PasswordHistoryCount { get; set; }
    public int PinMinLength { get; set; } = 4;
    public bool PinRefuseObvious { get; set; } = true;
    public int PinHistoryCount { get; set; }
    public int LockoutTries { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 5;
    public int SignInPolicyVersion { get; set; } = 1;
    public int PcAccessVersion { get; set; } = 1;
    public string? BackupTimes { get; set; }
    public bool BackupCloudCopy { get; set; }
    public int? BackupCloudKeepDays { get; set; }
    /// <summary>
    /// The cloud keep count defaults to 7, while the local BackupKeepCount and BackupKeepDays are
    /// nullable and start unset.
    /// </summary>
    public int BackupCloudKeepCount { get; set; } = 7;
    public long? CloudBackupQuotaBytes { get; set; }
    public long? CloudBackupUsedBytes { get; set; }
    public int BackupSettingsVersion { get; set; } = 1;
    public int SyncSettingsVersion { get; set; } = 1;
    public string UrduNamesOnScreens { get; set; } = "till";
    public int DisplayVersion { get; set; } = 1;

    /// <summary>
    /// Resend progress uses a nullable id and times, long sequence bounds (until and next), int
    /// tallies of sent, accepted, known and conflicting items that start at 0, and a stop flag that
    /// starts false.
    /// </summary>
    public Guid? ResendId { get; set; }

    public DateTime? ResendStartedAtUtc { get; set; }
    public string? ResendStartedBy { get; set; }
    public long ResendUntilSequence { get; set; }
    public long ResendNextSequence { get; set; }
    public int ResendTotal { get; set; }
    public int ResendSent { get; set; }
    public int ResendAccepted { get; set; }
    public int ResendKnown { get; set; }
    public int ResendConflicts { get; set; }
    public DateTime? ResendLastBatchAtUtc { get; set; }
    public bool ResendStopRequested { get; set; }
    public DateTime? ResendFinishedAtUtc { get; set; }
    public string? ResendOutcome { get; set; }
    public string? ResendNote { get; set; }
    public DateTime? CloudUnpairedAtUtc { get; set; }

    /// <summary>
    /// Late charges start off. The defaults are a percent kind with a value of 0, a first charge
    /// after 30 days, repeats every 30 days, and no cap per bill.
    /// </summary>
    public bool LateChargesOn { get; set; }
    public int LateChargeAfterDays { get; set; } = 30;
    public string LateChargeKind { get; set; } = "percent";
    public decimal LateChargeValue { get; set; }
    public decimal? LateChargeCapPerBill { get; set; }
    public int LateChargeEveryDays { get; set; } = 30;
    public int LateChargesVersion { get; set; } = 1;

    // A payment reminder SMS.
    public string? SmsApiKeyProtected { get; set; }
    /// <summary>
    /// The hint is stored beside the protected key. The sender, template and variable names are
    /// nullable, and SmsMinDaysBetween defaults to 1.
    /// </summary>
    public string? SmsApiKeyHint { get; set; }
    public string? SmsSenderId { get; set; }
    public string? SmsTemplateId { get; set; }
    public string? SmsVarName { get; set; }
    public string? SmsVarAmount { get; set; }
    public string? SmsVarShop { get; set; }
    public string? SmsVarDays { get; set; }
    public int SmsMinDaysBetween { get; set; } = 1;
    public int SmsRemindersVersion { get; set; } = 1;
}
