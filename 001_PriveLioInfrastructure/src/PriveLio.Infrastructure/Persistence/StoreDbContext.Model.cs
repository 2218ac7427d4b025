/*
 * Defines the store's entity sets and the schema conventions applied to the built model. Every set
 * property calls Set<T>() on access rather than holding a field, and declaring them here is what
 * brings their entity types into the model by EF's DbSet discovery. ApplyConventions walks
 * whatever entity types the model holds and rewrites them in place: single Guid keys lose value
 * generation, every property gets a snake_case column, decimals get a scaled-integer converter,
 * and unnamed indexes get an ix_ name. It only touches entity types already present when it runs,
 * so any type added to the model afterwards keeps EF's defaults.
 */
using System.Text;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace PriveLio.Infrastructure.Persistence;

/// <summary>The store database: the sets <see cref="PriveLio.Application.IStoreDb"/> declares and the naming rules of the schema.</summary>
public sealed partial class StoreDbContext
{
    /// <summary>
    /// The options are passed straight to the base constructor; the provider, connection string and
    /// interceptors come from whoever builds them.
    /// </summary>
    public StoreDbContext(DbContextOptions<StoreDbContext> options) : base(options) { }

    /// <summary>
    /// Each expression-bodied set returns Set&lt;T&gt;() on every read; EF takes the table name
    /// from the property name by default, so renaming a property here can rename its table and,
    /// through GetTableName, its ix_ index names.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<StoreSettings> StoreSettings => Set<StoreSettings>();
    public DbSet<NumberSeries> NumberSeries => Set<NumberSeries>();
    public DbSet<Staff> Staff => Set<Staff>();
    public DbSet<StaffSession> StaffSessions => Set<StaffSession>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ProductPrice> ProductPrices => Set<ProductPrice>();
    public DbSet<ContractPrice> ContractPrices => Set<ContractPrice>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListItem> PriceListItems => Set<PriceListItem>();
    public DbSet<PriceListRule> PriceListRules => Set<PriceListRule>();
    public DbSet<QuantityBreak> QuantityBreaks => Set<QuantityBreak>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<StockBalance> StockBalances => Set<StockBalance>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<PurchaseReceipt> PurchaseReceipts => Set<PurchaseReceipt>();
    public DbSet<PurchaseReceiptLine> PurchaseReceiptLines => Set<PurchaseReceiptLine>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();
    public DbSet<PartyPayment> PartyPayments => Set<PartyPayment>();
    public DbSet<PartyOpeningBalance> PartyOpeningBalances => Set<PartyOpeningBalance>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<CustomerOrder> CustomerOrders => Set<CustomerOrder>();
    public DbSet<CustomerOrderLine> CustomerOrderLines => Set<CustomerOrderLine>();
    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();
    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();
    public DbSet<SupplierCreditNote> SupplierCreditNotes => Set<SupplierCreditNote>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<InboundChange> InboundChanges => Set<InboundChange>();
    public DbSet<BranchTransfer> BranchTransfers => Set<BranchTransfer>();
    public DbSet<IncomingTransfer> IncomingTransfers => Set<IncomingTransfer>();
    public DbSet<TransferItemMap> TransferItemMaps => Set<TransferItemMap>();
    public DbSet<PeerBranch> PeerBranches => Set<PeerBranch>();
    public DbSet<SettingsLink> SettingsLinks => Set<SettingsLink>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<TaxProfile> TaxProfiles => Set<TaxProfile>();
    public DbSet<FiscalDocument> FiscalDocuments => Set<FiscalDocument>();
    public DbSet<FiscalAttempt> FiscalAttempts => Set<FiscalAttempt>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();
    public DbSet<ImportRowResult> ImportRowResults => Set<ImportRowResult>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> SaleReturnLines => Set<SaleReturnLine>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<CommandRecord> CommandRecords => Set<CommandRecord>();
    public DbSet<OutboxEvent> OutboxEvents => Set<OutboxEvent>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<ManagerApproval> ManagerApprovals => Set<ManagerApproval>();
    public DbSet<NotificationRead> NotificationReads => Set<NotificationRead>();
    public DbSet<CloudAnnouncement> CloudAnnouncements => Set<CloudAnnouncement>();
    /// <summary>
    /// The property name differs from the entity type, so by default the table is CrashReports, not
    /// StoredCrashReports.
    /// </summary>
    public DbSet<StoredCrashReport> CrashReports => Set<StoredCrashReport>();
    public DbSet<DocumentDraft> DocumentDrafts => Set<DocumentDraft>();
    public DbSet<LabelPrint> LabelPrints => Set<LabelPrint>();
    public DbSet<MissedSale> MissedSales => Set<MissedSale>();
    public DbSet<MoneyAccount> MoneyAccounts => Set<MoneyAccount>();
    public DbSet<RoleSetting> RoleSettings => Set<RoleSetting>();
    public DbSet<PaymentIntent> PaymentIntents => Set<PaymentIntent>();
    public DbSet<HeldBill> HeldBills => Set<HeldBill>();
    public DbSet<PaymentAllocation> PaymentAllocations => Set<PaymentAllocation>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<MoneyAccountOpening> MoneyAccountOpenings => Set<MoneyAccountOpening>();
    public DbSet<ReceiptLogo> ReceiptLogos => Set<ReceiptLogo>();
    public DbSet<GatewaySettlement> GatewaySettlements => Set<GatewaySettlement>();
    public DbSet<GatewaySettlementLine> GatewaySettlementLines => Set<GatewaySettlementLine>();
    public DbSet<GatewayNotice> GatewayNotices => Set<GatewayNotice>();
    public DbSet<PurchaseCharge> PurchaseCharges => Set<PurchaseCharge>();
    public DbSet<PurchaseSupplierChange> PurchaseSupplierChanges => Set<PurchaseSupplierChange>();
    public DbSet<PurchaseLaterCharge> PurchaseLaterCharges => Set<PurchaseLaterCharge>();
    public DbSet<PurchaseLaterChargeItem> PurchaseLaterChargeItems => Set<PurchaseLaterChargeItem>();
    public DbSet<PurchaseLaterChargeLine> PurchaseLaterChargeLines => Set<PurchaseLaterChargeLine>();
    public DbSet<StockLot> StockLots => Set<StockLot>();
    public DbSet<StockLotMove> StockLotMoves => Set<StockLotMove>();
    public DbSet<StockCountLot> StockCountLots => Set<StockCountLot>();
    /// <summary>
    /// The property name is singular, so by default the table is StaffCredentialHistory too.
    /// </summary>
    public DbSet<StaffCredentialHistory> StaffCredentialHistory => Set<StaffCredentialHistory>();
    public DbSet<StaffPcRule> StaffPcRules => Set<StaffPcRule>();
    public DbSet<CloudBackupUpload> CloudBackupUploads => Set<CloudBackupUpload>();
    public DbSet<CustomerGroup> CustomerGroups => Set<CustomerGroup>();
    public DbSet<LatePaymentCharge> LatePaymentCharges => Set<LatePaymentCharge>();
    public DbSet<SmsReminder> SmsReminders => Set<SmsReminder>();
    public DbSet<RecoveryItem> RecoveryItems => Set<RecoveryItem>();
    public DbSet<BillingScale> BillingScales => Set<BillingScale>();
    public DbSet<BillingScaleItem> BillingScaleItems => Set<BillingScaleItem>();
    public DbSet<BillingScaleRecord> BillingScaleRecords => Set<BillingScaleRecord>();

    /// <summary>
    /// snake_case columns, ix_&lt;table&gt;_&lt;columns&gt; index names (keys keep EF's PK_/FK_ names), and every
    /// decimal stored as an integer at the scale <see cref="ScaledDecimal.ScaleFor"/> gives its name.
    /// </summary>
    private static void ApplyConventions(ModelBuilder b)
    {
        // Only a key of exactly one property whose type is Guid matches the pattern below;
        // composite keys and keys of other types keep whatever value generation EF chose.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            // ids are minted by the code (Ids.New()), so a new row added to a tracked parent's list is inserted
            if (entity.FindPrimaryKey()?.Properties is [{ ClrType: var t } key] && t == typeof(Guid)) key.ValueGenerated = ValueGenerated.Never;
            // Every property, including shadow foreign keys, gets a snake_case column name,
            // overriding any column name set earlier in model building.
            foreach (var p in entity.GetProperties())
            {
                p.SetColumnName(Snake(p.Name));
                // Nullable.GetUnderlyingType unwraps decimal?, so nullable and plain decimals both
                // get the converter; the scale is picked from the property name alone, so renaming
                // a decimal property can change the scale its stored integers are read at.
                if ((Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(decimal))
                    p.SetValueConverter(ScaledDecimal.Converter(ScaledDecimal.ScaleFor(p.Name)));
            }
            // An index gets a generated name only when neither its own name nor a relational name
            // annotation is set; an index on Product's TenantId and Sku in a table named Products
            // becomes ix_Products_tenant_id_sku, with the table name used as the model has it, not
            // snake-cased.
            foreach (var i in entity.GetIndexes())
                if (i.Name is null && i.FindAnnotation(RelationalAnnotationNames.Name) is null)
                    i.SetDatabaseName($"ix_{entity.GetTableName()}_{string.Join('_', i.Properties.Select(p => Snake(p.Name)))}");
        }
    }

    /// <summary>
    /// Turns PascalCase into snake_case by putting an underscore before each upper-case letter
    /// except the first and lower-casing everything; AddedAtTillAtUtc becomes added_at_till_at_utc,
    /// and an empty name gives an empty string.
    /// </summary>
    private static string Snake(string name)
    {
        // Eight extra characters of capacity leave room for a few underscores; longer names just
        // make the builder grow.
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // The i > 0 check keeps a leading capital from producing a leading underscore; digits
            // are not upper case, so Line2Total gives line2_total, while a run of capitals is
            // split letter by letter.
            if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
            // The invariant culture keeps column names the same on every machine, whatever its
            // current culture.
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }
}
