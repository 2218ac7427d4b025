/*
 * Gives application code one EF Core unit of work over the whole store database, with a DbSet for
 * each stored entity type, from tenants, branches and staff through catalogue, pricing, stock,
 * purchasing, sales, accounting, fiscal and scale records. Callers query and stage changes through
 * these sets, which land in the shared ChangeTracker. They then call SaveChangesAsync once to
 * write everything staged across all domains together. Database reaches the connection for
 * explicit transactions and raw SQL when one save is not enough. Because every set shares the same
 * tracker, an entity loaded in one part of a request is the same object, and is saved, when any
 * other part uses the same IStoreDb instance.
 */
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application;

public interface IStoreDb
{
    /// <summary>
    /// Adding, updating or removing through a set writes nothing; the change only sits in
    /// ChangeTracker until SaveChangesAsync runs. A LINQ query on a set is also deferred: it
    /// becomes SQL only when it is enumerated or awaited with a method such as ToListAsync or
    /// FirstOrDefaultAsync.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.Tenant> Tenants { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.Branch> Branches { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.Location> Locations { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.Counter> Counters { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.Device> Devices { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.StoreSettings> StoreSettings { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.NumberSeries> NumberSeries { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.Staff> Staff { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.StaffSession> StaffSessions { get; }
    /// <summary>
    /// Entities read through these sets are tracked by default. A property edited on a loaded
    /// Product is therefore saved by the next SaveChangesAsync even without calling Update.
    /// Read-only paths can add AsNoTracking to avoid that and to skip the tracking cost.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.Product> Products { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.ProductUnit> ProductUnits { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.ProductBarcode> ProductBarcodes { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.ProductPrice> ProductPrices { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.ContractPrice> ContractPrices { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Pricing.PriceList> PriceLists { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Pricing.PriceListItem> PriceListItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Pricing.PriceListRule> PriceListRules { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Pricing.QuantityBreak> QuantityBreaks { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Pricing.Promotion> Promotions { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.Brand> Brands { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Parties.Customer> Customers { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.Supplier> Suppliers { get; }
    /// <summary>
    /// FindAsync on a set first looks in ChangeTracker for an entity with that key and queries the
    /// database only when none is tracked. An entity modified but not yet saved is therefore
    /// returned in its edited form, not as stored.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockBalance> StockBalances { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.InventoryMovement> InventoryMovements { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseReceipt> PurchaseReceipts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseReceiptLine> PurchaseReceiptLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockAdjustment> StockAdjustments { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockAdjustmentLine> StockAdjustmentLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.PartyPayment> PartyPayments { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.PartyOpeningBalance> PartyOpeningBalances { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.ImportBatch> ImportBatches { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.CustomerOrder> CustomerOrders { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.CustomerOrderLine> CustomerOrderLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.SupplierReturn> SupplierReturns { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.SupplierReturnLine> SupplierReturnLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.SupplierCreditNote> SupplierCreditNotes { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.CashMovement> CashMovements { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockCount> StockCounts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseOrder> PurchaseOrders { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockTransfer> StockTransfers { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.InboundChange> InboundChanges { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.BranchTransfer> BranchTransfers { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.IncomingTransfer> IncomingTransfers { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.TransferItemMap> TransferItemMaps { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.PeerBranch> PeerBranches { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.SettingsLink> SettingsLinks { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseOrderLine> PurchaseOrderLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Fiscal.TaxProfile> TaxProfiles { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Fiscal.FiscalDocument> FiscalDocuments { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Fiscal.FiscalAttempt> FiscalAttempts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockCountLine> StockCountLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.ImportRowResult> ImportRowResults { get; }
    /// <summary>
    /// Add on one set also marks as Added any untracked entities reachable through its navigation
    /// properties, where the entity type has them, so related rows attached to a new entity need no
    /// separate Add on their own set. Entities that are already tracked keep their state.
    /// </summary>
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.Sale> Sales { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.SaleLine> SaleLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.SalePayment> SalePayments { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.SaleReturn> SaleReturns { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.SaleReturnLine> SaleReturnLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.Account> Accounts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.JournalEntry> JournalEntries { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.JournalLine> JournalLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.Shift> Shifts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.CommandRecord> CommandRecords { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.OutboxEvent> OutboxEvents { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.AuditEntry> AuditEntries { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.PrintJob> PrintJobs { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.ManagerApproval> ManagerApprovals { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.NotificationRead> NotificationReads { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.CloudAnnouncement> CloudAnnouncements { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.StoredCrashReport> CrashReports { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.DocumentDraft> DocumentDrafts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.LabelPrint> LabelPrints { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Catalog.MissedSale> MissedSales { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.MoneyAccount> MoneyAccounts { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.RoleSetting> RoleSettings { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.PaymentIntent> PaymentIntents { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.HeldBill> HeldBills { get;
        }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.PaymentAllocation> PaymentAllocations { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.ExpenseCategory> ExpenseCategories { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Accounting.MoneyAccountOpening> MoneyAccountOpenings { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.ReceiptLogo> ReceiptLogos { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.GatewaySettlement> GatewaySettlements { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.GatewaySettlementLine> GatewaySettlementLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Sales.GatewayNotice> GatewayNotices { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseCharge> PurchaseCharges { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseSupplierChange> PurchaseSupplierChanges { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseLaterCharge> PurchaseLaterCharges { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseLaterChargeItem> PurchaseLaterChargeItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Purchasing.PurchaseLaterChargeLine> PurchaseLaterChargeLines { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockLot> StockLots { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockLotMove> StockLotMoves { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Inventory.StockCountLot> StockCountLots { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.StaffCredentialHistory> StaffCredentialHistory { get;
        }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Identity.StaffPcRule> StaffPcRules { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Store.CloudBackupUpload> CloudBackupUploads { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Parties.CustomerGroup> CustomerGroups { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Parties.LatePaymentCharge> LatePaymentCharges { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Parties.SmsReminder> SmsReminders { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Operations.RecoveryItem> RecoveryItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Scales.BillingScale> BillingScales { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Scales.BillingScaleItem> BillingScaleItems { get; }
    Microsoft.EntityFrameworkCore.DbSet<PriveLio.Domain.Scales.BillingScaleRecord> BillingScaleRecords
    { get; }
    /// <summary>
    /// Each SaveChangesAsync commits on its own. When several saves, or a save plus raw SQL, must
    /// succeed or fail together, open a transaction here with BeginTransactionAsync first and
    /// commit it after the last save. Otherwise earlier saves stay written when a later one throws.
    /// </summary>
    Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database { get; }
    /// <summary>
    /// ChangeTracker holds the Added, Modified, Deleted or Unchanged state of every entity loaded
    /// or attached through these sets, and SaveChangesAsync builds its writes from it. After a save
    /// that throws, those states remain, so the next save retries the same changes unless the
    /// caller calls ChangeTracker.Clear() or detaches the entries.
    /// </summary>
    Microsoft.EntityFrameworkCore.ChangeTracking.ChangeTracker ChangeTracker { get; }
    /// <summary>
    /// Writes every pending change across all sets in one call and returns the number of entity
    /// entries written. With nothing else pending, adding one Sale and two SaleLines returns 3, and
    /// a second call with no new changes returns 0. When no transaction is open, it wraps the
    /// writes in one, so a failing row rolls back the whole batch. Failures surface as
    /// DbUpdateException or DbUpdateConcurrencyException.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
