/*
 * Builds the Entity Framework Core model for the store database. It maps each domain type to a
 * named table and declares its keys, unique and filtered indexes, foreign keys with their delete
 * behaviour, optimistic concurrency tokens, properties left out of the table, and column lengths.
 * Many types are configured in several separate b.Entity<T> blocks; EF Core merges them into one
 * entity type, and where the same property or index is configured twice, the later call wins. Most
 * relationships use Restrict, so a parent with child rows cannot be deleted; a few use Cascade, so
 * deleting the parent also removes its rows. ApplyConventions runs once, after every entity has
 * been declared.
 */
using PriveLio.Application;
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

namespace PriveLio.Infrastructure.Persistence;

public sealed partial class StoreDbContext : DbContext, IStoreDb
{
    /// <summary>
    /// EF Core calls this while building the model, before the first query or save. By default the
    /// built model is cached per context type, so these settings describe a fixed schema that the
    /// database must already match. Every b.Entity&lt;T&gt; call with the same T returns the same
    /// builder. That is why one type's table, indexes and lengths can be split over several blocks
    /// in any order.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // --- Multi-branch hierarchy ---
        b.Entity<Tenant>().ToTable("tenants");
        // HasFilter strings reach the database exactly as written, so they name the stored column
        // (slug) rather than the C# property. Renaming that column means editing the filter text
        // as well.
        b.Entity<Branch>(e =>
        {
            e.ToTable("branches");
            // A public booking URL is the branch's own choice; one slug must point
            // at one branch. The partial filter leaves "" branches (the common case)
            // free to share the empty value.
            e.HasIndex(x => x.Slug)
                .HasDatabaseName("ix_branches_slug")
                .IsUnique()
                .HasFilter("slug <> ''");
        });
        // Stock balances and inventory movements below point at locations with Restrict. A
        // location that holds any balance or movement row therefore cannot be deleted.
        b.Entity<Location>().ToTable("locations");
        b.Entity<Counter>(e =>
        {
            e.ToTable("counters");
            // Counter codes only need to be distinct inside one branch. Code C1 may exist in two
            // branches, but a second C1 in the same branch fails on insert.
            e.HasIndex(x => new { x.BranchId, x.Code }).IsUnique();
        });
        b.Entity<Device>(e =>
        {
            e.ToTable("devices");
            // A token hash identifies at most one device. Registering a second device with an
            // identical hash fails on this unique index rather than creating an ambiguous match.
            e.HasIndex(x => x.TokenHash).IsUnique();
        });

        // --- Config ---
        b.Entity<StoreSettings>(e =>
        {
            e.ToTable("store_settings");
            // The caller supplies the settings row's id, and EF will not generate one. Adding a
            // row without setting Id stores the type's default value.
            e.Property(x => x.Id).ValueGeneratedNever();
            // IsPaired exists only on the object, so it cannot appear in a query that EF must
            // translate to SQL.
            e.Ignore(x => x.IsPaired);
        });
        b.Entity<NumberSeries>(e =>
        {
            e.ToTable("number_series");
            // There is one numbering series per tenant, branch, counter and document type. If two
            // requests race to create the same series, the second insert fails on this index
            // instead of starting a parallel numbering.
            e.HasIndex(x => new { x.TenantId, x.BranchId, x.CounterId, x.DocumentType }).IsUnique();
        });

        // --- Identity (product-level) ---
        b.Entity<Staff>(e =>
        {
            e.ToTable("staff");
            // Usernames are unique within one tenant only, so the same username can exist under
            // another tenant. Whether case differences count as distinct follows the database
            // collation.
            e.HasIndex(x => new { x.TenantId, x.Username }).IsUnique();
        });
        b.Entity<StaffSession>(e =>
        {
            e.ToTable("staff_sessions");
            // Sessions are found by the hash of their token, and the unique index allows one
            // session per hash.
            e.HasIndex(x => x.TokenHash).IsUnique();
            // This index is not unique; it lets every session of one device be found without
            // scanning the table.
            e.HasIndex(x => x.DeviceId);
        });

        // --- Catalog ---
        b.Entity<Product>(e =>
        {
            e.ToTable("products");
            // SKU uniqueness is per tenant, so the same SKU may exist under two tenants.
            e.HasIndex(x => new { x.TenantId, x.Sku }).IsUnique();
            // Title is indexed without uniqueness, so two products can share a title. An index
            // like this serves equality, prefix and ordering reads, but not a search for text in
            // the middle of a title.
            e.HasIndex(x => x.Title);
            // This index is not unique. Two products in one tenant may carry the same scale item
            // code, so a lookup by code can return several rows.
            e.HasIndex(x => new { x.TenantId, x.ScaleItemCode });
            // Version is an optimistic concurrency token: EF adds its original value to the WHERE
            // clause of each UPDATE and DELETE, and if no row matches, SaveChanges throws
            // DbUpdateConcurrencyException. EF only compares a plain concurrency token and does
            // not change it. Version therefore has to change on each update for a later stale
            // writer to be caught.
            e.Property(x => x.Version).IsConcurrencyToken();
            // Units, barcodes and prices all hang off ProductId with Restrict. A product cannot be
            // deleted while any of these rows exist, so removing it means deleting the children
            // first.
            e.HasMany(x => x.Units).WithOne().HasForeignKey(u => u.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Barcodes).WithOne().HasForeignKey(u => u.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Prices).WithOne().HasForeignKey(u => u.ProductId).OnDelete(DeleteBehavior.Restrict);
            // Product has no navigation to Brand; the link exists only through BrandId. A brand
            // still used by a product cannot be deleted.
            e.HasOne<Brand>().WithMany().HasForeignKey(x => x.BrandId).OnDelete(DeleteBehavior.Restrict);
            // Kept out of the row: BaseUnit is the table above, DisplayName the projection.
            e.Ignore(x => x.BaseUnit);
            e.Ignore(x => x.DisplayName);
        });
        b.Entity<ProductUnit>(e =>
        {
            e.ToTable("product_units");
            // A unit code is unique only within its product, so the same code can appear on any
            // number of products.
            e.HasIndex(x => new { x.ProductId, x.Code }).IsUnique();
        });
        // The barcode index is not unique. One code may belong to several products, and a scan
        // lookup can match more than one row.
        b.Entity<ProductBarcode>(e =>
        {
            e.ToTable("product_barcodes");
            // The hot path is a scan: one seek, no join.
            e.HasIndex(x => x.Code);
        });
        b.Entity<ProductPrice>(e =>
        {
            e.ToTable("product_prices");
            // The column order suits reading one unit and tier and then choosing by EffectiveFrom.
            // For example, with prices starting on day 1 and day 10 for the same unit and tier, a
            // read for day 12 lands on the day-10 row. The index is not unique, so two rows with
            // the same start can coexist.
            e.HasIndex(x => new { x.ProductUnitId, x.Tier, x.EffectiveFrom });
            // A price points at a ProductUnit as well as at its Product, so a unit that has prices
            // cannot be deleted.
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Pricing ---
        b.Entity<PriceList>(e =>
        {
            e.ToTable("price_lists");
            // Price list names are unique per tenant, unlike brand and supplier names below, which
            // may repeat.
            e.HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
            e.Property(x => x.Version).IsConcurrencyToken();
            // Unlike a product's children, a price list's items and rules use Cascade. Deleting
            // the list removes them too, both in the database and among the rows EF is tracking.
            e.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.PriceListId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Rules).WithOne().HasForeignKey(x => x.PriceListId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<PriceListItem>(e =>
        {
            e.ToTable("price_list_items");
            // A list holds one item per unit, and a second item for the same ProductUnitId in the
            // same PriceListId is rejected. Changing a price means updating the existing item.
            e.HasIndex(x => new { x.PriceListId, x.ProductUnitId }).IsUnique();
            // An item stores both ProductId and ProductUnitId, each with its own Restrict key.
            // Neither the product nor the unit can be deleted while the item exists.
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PriceListRule>(e =>
        {
            e.ToTable("price_list_rules");
            // A rule can name a brand, and a brand used by any rule cannot be deleted.
            e.HasOne<Brand>().WithMany().HasForeignKey(x => x.BrandId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<QuantityBreak>(e =>
        {
            e.ToTable("quantity_breaks");
            // Quantity breaks are read per product, with ProductId as the only indexed column.
            e.HasIndex(x => x.ProductId);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Promotion>(e =>
        {
            e.ToTable("promotions");
            // TenantId and IsActive are equality columns followed by EndsOn. A read for one
            // tenant's active promotions ending after a given day can seek and then scan a range.
            e.HasIndex(x => new { x.TenantId, x.IsActive, x.EndsOn });
            e.Property(x => x.Version).IsConcurrencyToken();
            // A promotion's product rows are removed with it through Cascade.
            e.HasMany(x => x.Products).WithOne().HasForeignKey(x => x.PromotionId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<PromotionProduct>(e =>
        {
            e.ToTable("promotion_products");
            // The composite key lists a product at most once per promotion. Adding the same pair
            // again is a key violation, not a second row.
            e.HasKey(x => new { x.PromotionId, x.ProductId });
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        // Customer is configured in three places in this method: here, with its table further
        // down, and later for GroupId. EF merges them, so this relationship holds even though it
        // appears before ToTable. A price list assigned to any customer cannot be deleted.
        b.Entity<Customer>()
            .HasOne<PriceList>().WithMany().HasForeignKey(x => x.PriceListId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<ContractPrice>(e =>
        {
            e.ToTable("contract_prices");
            // Contract prices are read per customer and unit. The index is not unique, so several
            // rows can exist for one pair.
            e.HasIndex(x => new { x.CustomerId, x.ProductUnitId });
            e.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Brand>(e =>
        {
            e.ToTable("brands");
            // Brand names are indexed but may repeat within a tenant.
            e.HasIndex(x => new { x.TenantId, x.Name });
        });

        // --- Customers + suppliers ---
        b.Entity<Customer>(e =>
        {
            // The uniqueness rests on deleted_at. Setting it frees the mobile for a new customer,
            // and setting it back to null collides if a live customer now holds that mobile.
            e.ToTable("customers");
            // The mobile is unique among LIVE customers only — a deleted one
            // keeps its number on record without stealing it off a re-add.
            e.HasIndex(x => new { x.TenantId, x.Mobile })
                .IsUnique().HasFilter("deleted_at IS NULL");
        });
        b.Entity<Supplier>(e =>
        {
            e.ToTable("suppliers");
            // Supplier names are indexed but may repeat within a tenant.
            e.HasIndex(x => new { x.TenantId, x.Name });
            // This is the same optimistic check as Product.Version: a stale Version makes the
            // update affect no row and fail.
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // --- Inventory ---
        b.Entity<StockBalance>(e =>
        {
            e.ToTable("stock_balances");
            // The key allows one balance per location, product and state. An existing balance has
            // to be updated rather than added again, and two concurrent first inserts for the same
            // triple cannot both succeed.
            e.HasKey(x => new { x.LocationId, x.ProductId, x.State });
            // A product or location that has balance rows cannot be deleted.
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Location>().WithMany().HasForeignKey(x => x.LocationId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<InventoryMovement>(e =>
        {
            e.ToTable("inventory_movements");
            // This index serves a product's movement history in time order.
            e.HasIndex(x => new { x.ProductId, x.OccurredAtUtc });
            // BusinessDate is indexed on its own for reads by business day.
            e.HasIndex(x => x.BusinessDate);
            // SourceType plus SourceId finds every movement written by one document.
            e.HasIndex(x => new { x.SourceType, x.SourceId });
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Location>().WithMany().HasForeignKey(x => x.LocationId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Purchasing ---
        b.Entity<PurchaseReceipt>(e =>
        {
            e.ToTable("purchase_receipts");
            // Receipts can be listed by the PurchaseOrderId they carry.
            e.HasIndex(x => x.PurchaseOrderId);
            // Document numbers are unique per tenant, so a duplicate number fails the insert.
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            // A unique CommandId means a replayed command cannot insert a second receipt; the
            // insert fails on this index.
            e.HasIndex(x => x.CommandId).IsUnique();
            // Receipt lines use Restrict, so a receipt that has lines cannot be deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.ReceiptId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PurchaseReceiptLine>(e =>
        {
            e.ToTable("purchase_receipt_lines");
            // A line references both a product and a unit, and neither can be deleted while the
            // line points at it.
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Inventory ledger ---
        b.Entity<StockAdjustment>(e =>
        {
            e.ToTable("stock_adjustments");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            // As with receipts, the unique CommandId stops one command from producing two
            // adjustments.
            e.HasIndex(x => x.CommandId).IsUnique();
            e.HasIndex(x => x.BusinessDate);
            // Adjustment lines use Restrict, so an adjustment with lines cannot be deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.AdjustmentId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<StockAdjustmentLine>(e =>
        {
            e.ToTable("stock_adjustment_lines");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Supplier settle ---
        b.Entity<PartyPayment>(e =>
        {
            e.ToTable("party_payments");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // PartyType leads the index, so a lookup must supply the type as well as the id to
            // seek on it.
            e.HasIndex(x => new { x.PartyType, x.PartyId });
            // Payments can be listed per shift.
            e.HasIndex(x => x.ShiftId);
        });

        // --- Orders (reservations) ---
        b.Entity<CustomerOrder>(e =>
        {
            e.ToTable("customer_orders");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Status leads this index, so reads filter orders by status, optionally narrowed to
            // one customer.
            e.HasIndex(x => new { x.Status, x.CustomerId });
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Restrict);
            // The order's Version is checked on every update and delete, so a stale copy of the
            // order fails to save.
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // --- Returns ledger ---
        b.Entity<SupplierReturn>(e =>
        {
            e.ToTable("supplier_returns");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Returns can be listed per supplier.
            e.HasIndex(x => x.SupplierId);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.ReturnId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<SupplierReturnLine>(e =>
        {
            e.ToTable("supplier_return_lines");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- POS: tax, fiscal ---
        b.Entity<TaxProfile>(e =>
        {
            e.ToTable("tax_profiles");
            // Profiles are indexed per tenant by EffectiveFrom for reading them in start order.
            e.HasIndex(x => new { x.TenantId, x.EffectiveFrom });
            // A stale copy of a tax profile fails to save because of this concurrency check.
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        b.Entity<FiscalDocument>(e =>
        {
            e.ToTable("fiscal_documents");
            // At most one sale invoice / void / sale-return credit note per source.
            e.HasIndex(x => x.SaleId).IsUnique().HasFilter("kind = 1");
            // Both SaleId indexes cover the same column. The second has its own name because EF
            // Core identifies an unnamed index by its property list, and a second unnamed
            // HasIndex(x => x.SaleId) would reconfigure the first and replace its kind filter.
            // Both filters compare raw stored kind numbers, so changing what number a kind is
            // stored as changes what these indexes guard.
            e.HasIndex(x => x.SaleId, "ux_fiscal_documents_one_void_per_sale").IsUnique().HasFilter("kind = 3");
            // Only rows with a SaleReturnId take part. Documents without one are not limited by
            // this index, while each sale return can have at most one.
            e.HasIndex(x => x.SaleReturnId).IsUnique().HasFilter("sale_return_id IS NOT NULL");
            // Status is indexed for reading documents in a given state.
            e.HasIndex(x => x.Status);
            // A sale or sale return that has fiscal documents cannot be deleted.
            e.HasOne<PriveLio.Domain.Sales.Sale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<PriveLio.Domain.Sales.SaleReturn>().WithMany().HasForeignKey(x => x.SaleReturnId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<FiscalAttempt>(e =>
        {
            e.ToTable("fiscal_attempts");
            // Attempt numbers cannot repeat for one document. Two writers that both read attempts
            // 1 and 2 and both pick 3 collide, and one insert fails.
            e.HasIndex(x => new { x.DocumentId, x.AttemptNo }).IsUnique();
            e.HasOne<FiscalDocument>().WithMany().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Inbound cloud changes ---
        b.Entity<InboundChange>(e =>
        {
            e.ToTable("inbound_changes");
            // Ids arrive from the cloud; they are never generated here.
            e.Property(x => x.Id).ValueGeneratedNever();
            // Sequence is indexed for reading changes in sequence order; it is not unique.
            e.HasIndex(x => x.Sequence);
            // Status then ReportedAtUtc serves reading changes in one status ordered by report
            // time.
            e.HasIndex(x => new { x.Status, x.ReportedAtUtc });
        });
        b.Entity<SettingsLink>(e =>
        {
            e.ToTable("settings_links");
            // There is one link per tenant and section. Section is part of the key, so its
            // 40-character limit also bounds the key.
            e.HasKey(x => new { x.TenantId, x.Section });
            e.Property(x => x.Section).HasMaxLength(40);
            e.Property(x => x.State).HasMaxLength(10);
            e.Property(x => x.AppliedHash).HasMaxLength(64);
            e.Property(x => x.Reason).HasMaxLength(16);
            e.Property(x => x.ChangedBy).HasMaxLength(200);
        });

        // --- Branch stock transfers ---
        // --- Stock transfers (cloud-issued) + cross-store inbound ---
        b.Entity<BranchTransfer>(e =>
        {
            e.ToTable("branch_transfers");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.TransferId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<BranchTransferLine>(e =>
        {
            e.ToTable("branch_transfer_lines");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<IncomingTransfer>(e =>
        {
            e.ToTable("incoming_transfers");
            // InboundChange precedent: the ids are the cloud's own.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.HasIndex(x => x.Status);
            // A second write of the same ReceiveCommandId fails on this unique index.
            e.HasIndex(x => x.ReceiveCommandId).IsUnique();
            // Incoming transfer lines use Restrict, so an incoming transfer with lines cannot be
            // deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.IncomingTransferId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<IncomingTransferLine>(e =>
        {
            e.ToTable("incoming_transfer_lines");
            // Line ids are kept as given, like the header's; EF generates none.
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        b.Entity<PeerBranch>(e =>
        {
            e.ToTable("peer_branches");
            // Rows are keyed by the cloud's branch id, so there is one row per peer and an update
            // finds it by that id.
            e.HasKey(x => x.CloudBranchId);
        });
        b.Entity<StockTransfer>(e =>
        {
            e.ToTable("stock_transfers");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.TransferId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<StockTransferLine>(e =>
        {
            e.ToTable("stock_transfer_lines");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Purchase orders ---
        b.Entity<PurchaseOrder>(e =>
        {
            e.ToTable("purchase_orders");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Orders are read per supplier and narrowed by status.
            e.HasIndex(x => new { x.SupplierId, x.Status });
            // A stale copy of a purchase order fails to save because of this concurrency check.
            e.Property(x => x.Version).IsConcurrencyToken();
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.OrderId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Supplier>().WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PurchaseOrderLine>(e =>
        {
            e.ToTable("purchase_order_lines");
            // OutstandingBaseQty exists only on the object and has no column, so it cannot be used
            // in a translated query.
            e.Ignore(x => x.OutstandingBaseQty);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Stock take ---
        b.Entity<StockCount>(e =>
        {
            e.ToTable("stock_counts");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            e.Property(x => x.Version).IsConcurrencyToken();
            // Count lines use Restrict, so a count with lines cannot be deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.CountId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<StockCountLine>(e =>
        {
            e.ToTable("stock_count_lines");
            // A product appears once per count, so counting it again must update its existing
            // line.
            e.HasIndex(x => new { x.CountId, x.ProductId }).IsUnique();
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Shift cash management ---
        b.Entity<CashMovement>(e =>
        {
            e.ToTable("cash_movements");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Cash movements are indexed by business day.
            e.HasIndex(x => x.BusinessDate);
        });
        b.Entity<SupplierCreditNote>(e =>
        {
            // The credit note a supplier gives against a return: money we will
            // get back but have not collected yet.
            e.ToTable("supplier_credit_notes");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Credit notes point back at the supplier return they were raised against, and that
            // return cannot be deleted while a note exists.
            e.HasIndex(x => x.ReturnId);
            e.HasOne<SupplierReturn>().WithMany().HasForeignKey(x => x.ReturnId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<CustomerOrderLine>(e =>
        {
            e.ToTable("customer_order_lines");
            // Order lines can be found per product across all orders.
            e.HasIndex(x => x.ProductId);
            // OpenBaseQty and AwaitingBaseQty exist only on the object and are not stored.
            e.Ignore(x => x.OpenBaseQty);
            e.Ignore(x => x.AwaitingBaseQty);
        });

        // --- Imports + opening balances ---
        b.Entity<ImportBatch>(e =>
        {
            e.ToTable("import_batches");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Batches are read by status.
            e.HasIndex(x => x.Status);
        });
        b.Entity<ImportRowResult>(e =>
        {
            e.ToTable("import_row_results");
            // There is one result per source row within a batch, and a second result for the same
            // row is rejected.
            e.HasIndex(x => new { x.BatchId, x.Row }).IsUnique();
            // EntityId finds the import row that names a given entity.
            e.HasIndex(x => x.EntityId);
        });
        b.Entity<PartyOpeningBalance>(e =>
        {
            e.ToTable("party_opening_balances");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Opening balances are read per party, with the type leading as on party payments.
            e.HasIndex(x => new { x.PartyType, x.PartyId });
        });

        b.Entity<Sale>(e =>
        {
            e.ToTable("sales");
            // Sales can be found by their OrderId.
            e.HasIndex(x => x.OrderId);
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            e.HasIndex(x => x.BusinessDate);
            // ShiftId is indexed for per-shift reads and is also a Restrict foreign key below.
            e.HasIndex(x => x.ShiftId);
            // Lines and payments both use Restrict, so a sale with either cannot be deleted.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Payments).WithOne().HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Restrict);
            // Counters, shifts and customers referenced by any sale cannot be deleted.
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Shift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<SaleLine>(e =>
        {
            e.ToTable("sale_lines");
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });
        // SalePayment gets its table here; its unique index and column length are added in a later
        // block.
        b.Entity<SalePayment>().ToTable("sale_payments");
        b.Entity<SaleReturn>(e =>
        {
            e.ToTable("sale_returns");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Returns can be listed per original sale.
            e.HasIndex(x => x.SaleId);
            e.HasIndex(x => x.BusinessDate);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.ReturnId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<SaleReturnLine>(e =>
        {
            e.ToTable("sale_return_lines");
            // Each return line points at a sale line, and that sale line cannot be deleted while
            // the return line exists.
            e.HasOne<SaleLine>().WithMany().HasForeignKey(x => x.SaleLineId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Account>(e =>
        {
            e.ToTable("accounts");
            // Account codes are unique across the whole table, with no TenantId in the index,
            // unlike money account codes, which are unique per tenant.
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<MoneyAccount>(e =>
        {
            e.ToTable("money_accounts");
            e.HasIndex(x => new { x.TenantId, x.AccountCode }).IsUnique();
            // TenantId then Kind lists a tenant's money accounts of one kind.
            e.HasIndex(x => new { x.TenantId, x.Kind });
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.AccountCode).HasMaxLength(20);
        });
        b.Entity<PaymentIntent>(e =>
        {
            e.ToTable("payment_intents");
            // The idempotency key is unique across all tenants, not per tenant, so a repeated key
            // fails the insert.
            e.HasIndex(x => x.IdempotencyKey).IsUnique();
            // Intents are read per sale. The index is not unique, so one sale can have several
            // intents.
            e.HasIndex(x => x.SaleId);
            // Rows with a null SalePaymentId fall outside the filter, so any number of them can
            // coexist. Once the id is filled in, each sale payment can be linked from one intent
            // only.
            e.HasIndex(x => x.SalePaymentId).HasFilter("sale_payment_id IS NOT NULL")
                .HasDatabaseName("ux_payment_intents_one_per_sale_payment").IsUnique();
            e.HasIndex(x => new { x.TenantId, x.Status });
            // Intents can be found by BillCommandId; the index is not unique.
            e.HasIndex(x => x.BillCommandId);
            // CreatedAtUtc is indexed for reads by age.
            e.HasIndex(x => x.CreatedAtUtc);
            e.Property(x => x.Provider).HasMaxLength(40);
            e.Property(x => x.RequestHash).HasMaxLength(64);
            e.Property(x => x.ProviderIntentId).HasMaxLength(120);
            e.Property(x => x.ProviderReference).HasMaxLength(120);
            e.Property(x => x.ProviderData).HasMaxLength(2_000);
            e.Property(x => x.QrPayload).HasMaxLength(400);
            e.Property(x => x.Deeplink).HasMaxLength(400);
            e.Property(x => x.CustomerPhone).HasMaxLength(40);
            e.Property(x => x.FailureCode).HasMaxLength(60);
            e.Property(x => x.Message).HasMaxLength(400);
            e.Property(x => x.CreatedByName).HasMaxLength(120);
            e.Property(x => x.DeviceName).HasMaxLength(120);
            e.Property(x => x.MoneyAccountName).HasMaxLength(200);
            e.Property(x => x.RefundReference).HasMaxLength(80);
            e.Property(x => x.RefundNote).HasMaxLength(400);
            e.Property(x => x.RefundedByName).HasMaxLength(120);
            e.Property(x => x.Version).IsConcurrencyToken();
            // A sale with payment intents cannot be deleted.
            e.HasOne<Sale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Restrict);
            // IsOpen exists only on the object, so a query that must run in the database cannot
            // filter on it.
            e.Ignore(x => x.IsOpen);
        });
        // Together with the filtered index on the intent side, this makes the link one-to-one in
        // both directions once both ids are filled in: one intent per sale payment, and one sale
        // payment per intent.
        b.Entity<SalePayment>(e =>
        {
            // At most one sale payment line per payment intent.
            e.HasIndex(x => x.PaymentIntentId).HasFilter("payment_intent_id IS NOT NULL")
                .HasDatabaseName("ux_sale_payments_one_per_payment_intent").IsUnique();
            e.Property(x => x.GatewayProvider).HasMaxLength(40);
        });
        // SaleReturn's table, indexes and lines are set above; this block only adds lengths.
        b.Entity<SaleReturn>(e =>
        {
            e.Property(x => x.RefundReference).HasMaxLength(80);
            e.Property(x => x.RefundGateway).HasMaxLength(40);
        });
        b.Entity<RoleSetting>(e =>
        {
            e.ToTable("role_settings");
            // There is one setting row per tenant and role.
            e.HasKey(x => new { x.TenantId, x.Role });
        });
        b.Entity<JournalEntry>(e =>
        {
            e.ToTable("journal_entries");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.BusinessDate);
            // SourceType plus SourceId finds the entries posted for one source document.
            e.HasIndex(x => new { x.SourceType, x.SourceId });
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.EntryId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<JournalLine>(e =>
        {
            e.ToTable("journal_lines");
            // Party reads go by account code and party. The foreign key is on AccountId instead,
            // so this index does not pass through the accounts table.
            e.HasIndex(x => new { x.AccountCode, x.PartyId });
            e.HasIndex(x => x.ShiftId);
            // An account with journal lines cannot be deleted.
            e.HasOne<Account>().WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
        });
        // The filter compares the raw stored status number, so it only covers open shifts while
        // that number is what an open shift stores. A second open on the same counter surfaces as
        // a unique-index violation on save.
        b.Entity<Shift>(e =>
        {
            e.ToTable("shifts");
            // A single cash drawer: at most one open shift per counter at a time. Multiple
            // counters each get their own open shift concurrently; the database enforces
            // single-open-per-counter atomically so no two concurrent opens both succeed.
            e.HasIndex(x => x.CounterId).IsUnique().HasFilter("status = 1")
                .HasDatabaseName("ux_shifts_one_open_per_counter");
            // A counter that has any shift row cannot be deleted.
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Command inbox + outbox ---
        b.Entity<CommandRecord>(e =>
        {
            e.ToTable("command_records");
            e.HasKey(x => x.CommandId); // the client-generated CommandId is the idempotency key
        });
        b.Entity<OutboxEvent>(e =>
        {
            e.ToTable("outbox_events");
            e.HasIndex(x => new { x.BranchId, x.Sequence }).IsUnique(); // one monotonic stream per branch
            // Events are indexed by Status for reads by state.
            e.HasIndex(x => x.Status);
        });

        // --- Audit + print jobs ---
        b.Entity<AuditEntry>(e =>
        {
            e.ToTable("audit_entries");
            // Audit entries are read per entity, type first.
            e.HasIndex(x => new { x.EntityType, x.EntityId });
        });
        b.Entity<PrintJob>(e =>
        {
            e.ToTable("print_jobs");
            // Print jobs are read per document, type first.
            e.HasIndex(x => new { x.DocumentType, x.DocumentId });
        });

        // --- Manager approvals ---
        b.Entity<ManagerApproval>(e =>
        {
            e.ToTable("manager_approvals");
            e.HasIndex(x => new { x.DocumentType, x.DocumentId }); // cheaply findable per document
            // Approvals can be found by the staff member who requested them.
            e.HasIndex(x => x.RequestedByStaffId);
            // These are two separate relationships to Staff, one per role. Both use Restrict, so a
            // staff member named as requester or approver on any approval cannot be deleted.
            e.HasOne<Staff>().WithMany().HasForeignKey(x => x.RequestedByStaffId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Staff>().WithMany().HasForeignKey(x => x.ApprovedByStaffId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Announcements (a staff member's read receipt) ---
        b.Entity<NotificationRead>(e =>
        {
            e.ToTable("notification_reads");
            // There is one receipt per staff member and key, so marking the same key read again
            // collides with the primary key.
            e.HasKey(x => new { x.StaffId, x.Key });
            // Deleting a staff member deletes their read receipts through Cascade.
            e.HasOne<Staff>().WithMany().HasForeignKey(x => x.StaffId).OnDelete(DeleteBehavior.Cascade);
        });

        // --- Cloud announcements ---
        b.Entity<CloudAnnouncement>(e => e.ToTable("cloud_announcements"));

        // --- Crash reports ---
        // Fingerprint + Source is the dedupe key: a node resending the same crash after a
        // lost ack updates the same row instead of growing the fleet view.
        b.Entity<StoredCrashReport>(e =>
        {
            e.ToTable("crash_reports");
            e.HasIndex(x => new { x.Fingerprint, x.Source }).IsUnique();
            // LastSeenAtUtc is indexed for reading reports by how recently they were seen.
            e.HasIndex(x => x.LastSeenAtUtc);
            e.Property(x => x.Fingerprint).HasMaxLength(64);
            e.Property(x => x.ProblemKey).HasMaxLength(64);
            e.Property(x => x.App).HasMaxLength(16);
            e.Property(x => x.AppVersion).HasMaxLength(40);
            e.Property(x => x.Os).HasMaxLength(120);
            e.Property(x => x.Runtime).HasMaxLength(60);
            e.Property(x => x.Where).HasMaxLength(160);
            e.Property(x => x.ExceptionType).HasMaxLength(200);
            e.Property(x => x.Message).HasMaxLength(2_000);
            e.Property(x => x.StackTrace).HasMaxLength(16_000);
            e.Property(x => x.Source).HasMaxLength(40);
        });

        // --- Document drafts ---
        b.Entity<DocumentDraft>(e =>
        {
            e.ToTable("document_drafts");
            // Drafts are read per tenant and kind.
            e.HasIndex(x => new { x.TenantId, x.Kind });
            e.HasIndex(x => x.CreatedBy);
            e.Property(x => x.Version).IsConcurrencyToken();
            // A staff member who created drafts cannot be deleted while those drafts remain.
            e.HasOne<Staff>().WithMany().HasForeignKey(x => x.CreatedBy).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Label printing ---
        b.Entity<LabelPrint>(e =>
        {
            e.ToTable("label_prints");
            e.HasIndex(x => new { x.TenantId, x.ProductUnitId, x.PrintedAtUtc }); // per-product history
            e.HasOne<ProductUnit>().WithMany().HasForeignKey(x => x.ProductUnitId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Missed sales ---
        b.Entity<MissedSale>(e =>
        {
            e.ToTable("missed_sales");
            // Missed sales are read per tenant by business day.
            e.HasIndex(x => new { x.TenantId, x.BusinessDate });
            e.Property(x => x.Text).HasMaxLength(200);
            e.Property(x => x.Reason).HasMaxLength(20);
        });

        // --- Held bills ---
        b.Entity<HeldBill>(e =>
        {
            e.ToTable("held_bills");
            // Held bills are read per branch by status.
            e.HasIndex(x => new { x.BranchId, x.Status });
            // DiscardedOn is indexed on its own for reads by discard day.
            e.HasIndex(x => x.DiscardedOn);
            e.Property(x => x.Status).HasMaxLength(20);
            e.Property(x => x.Note).HasMaxLength(80);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.BuyerName).HasMaxLength(60);
            e.Property(x => x.BuyerPhone).HasMaxLength(20);
            e.Property(x => x.HeldByName).HasMaxLength(120);
            e.Property(x => x.ClaimStaffName).HasMaxLength(120);
            e.Property(x => x.SaleNumber).HasMaxLength(60);
            e.Property(x => x.DiscardedByName).HasMaxLength(120);
            e.Property(x => x.DiscardReason).HasMaxLength(200);
            e.Property(x => x.DiscardHow).HasMaxLength(20);
            e.Property(x => x.ApprovedByName).HasMaxLength(120);
            // A counter with held bills cannot be deleted.
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Column lengths for credit-limit, statement and approval fields ---
        b.Entity<StoreSettings>(e =>
        {
            // StoreSettings is configured in several blocks through this method. Each block adds
            // to the same entity and table mapped near the top.
            e.Property(x => x.KhataOverLimit).HasMaxLength(20);
            e.Property(x => x.KhataOverdue).HasMaxLength(20);
            e.Property(x => x.PaymentAllocation).HasMaxLength(20);
            e.Property(x => x.StatementDetail).HasMaxLength(20);
            e.Property(x => x.StatementShow).HasMaxLength(20);
            e.Property(x => x.StatementPaper).HasMaxLength(20);
            e.Property(x => x.StatementFooterNote).HasMaxLength(400);
        });
        b.Entity<Sale>(e =>
        {
            // Sale gains two string lengths here; its table, indexes and keys are set in the
            // earlier block.
            e.Property(x => x.KhataOverride).HasMaxLength(20);
            e.Property(x => x.KhataOverrideBy).HasMaxLength(120);
        });
        b.Entity<CashMovement>(e => e.Property(x => x.ApprovedByName).HasMaxLength(120));
        // Payment allocation ledger — the per-payment source breakdown.
        b.Entity<PaymentAllocation>(e =>
        {
            // The unique index below works like this: a payment may allocate to sale S1 and sale
            // S2, but a second row for the same payment, source type and S1 is rejected. Changing
            // an allocation therefore means updating its existing row.
            e.ToTable("payment_allocations");
            // A payment covers one source at most ONCE.
            e.HasIndex(x => new { x.PaymentId, x.SourceType, x.SourceId }).IsUnique();
            e.HasIndex(x => new { x.PartyType, x.PartyId }); // statement queries by party
            e.Property(x => x.SourceType).HasMaxLength(40);
            e.Property(x => x.DocumentNumber).HasMaxLength(60);
            e.HasOne<PartyPayment>().WithMany().HasForeignKey(x => x.PaymentId)
                .OnDelete(DeleteBehavior.Restrict); // ledger rows never evaporate
        });
        b.Entity<ExpenseCategory>(e =>
        {
            e.ToTable("expense_categories");
            // Expense category codes are unique across the whole table, with no tenant column in
            // the index.
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<MoneyAccountOpening>(e =>
        {
            e.ToTable("money_account_openings");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Openings can be listed per money account.
            e.HasIndex(x => x.MoneyAccountId);
            e.Property(x => x.Number).HasMaxLength(60);
            e.Property(x => x.AccountCode).HasMaxLength(20);
            e.Property(x => x.AccountName).HasMaxLength(200);
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Notes).HasMaxLength(300);
            e.Property(x => x.StaffName).HasMaxLength(120);
            // A money account with an opening cannot be deleted.
            e.HasOne<MoneyAccount>().WithMany().HasForeignKey(x => x.MoneyAccountId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Hardware settings + logo ---
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.ReceiptLanguage).HasMaxLength(10);   // SaleReceiptLanguage
            e.Property(x => x.ReceiptItemNames).HasMaxLength(10);  // SaleReceiptItemNames
            e.Property(x => x.ReceiptFontSize).HasMaxLength(10);   // SaleReceiptFontSize
            e.Property(x => x.ReceiptLogoHash).HasMaxLength(64);   // ReceiptLogo.Hash shape
            e.Property(x => x.LabelDefaultLayout).HasMaxLength(40);
        });
        b.Entity<ReceiptLogo>(e =>
        {
            e.ToTable("receipt_logos");
            // The store's SINGLE logo — the tenant id is the key.
            e.HasKey(x => x.TenantId);
            // The key is the tenant id given by the caller, so saving a second logo for the same
            // tenant must update the row; adding one would collide on the key.
            e.Property(x => x.TenantId).ValueGeneratedNever();
            e.Property(x => x.Hash).HasMaxLength(64);
        });

        // --- Bilingual name columns (Urdu) ---
        b.Entity<SaleLine>(e => e.Property(x => x.UrduName).HasMaxLength(200));
        // Sale return lines and order lines get the same 200-character Urdu name width as sale
        // lines.
        b.Entity<SaleReturnLine>(e => e.Property(x => x.UrduName).HasMaxLength(200));
        b.Entity<CustomerOrderLine>(e => e.Property(x => x.UrduName).HasMaxLength(200));

        // --- Internal settings (SKU autogen, own barcodes) ---
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.SkuPrefix).HasMaxLength(10);
            e.Property(x => x.OwnBarcode).HasMaxLength(10);              // OwnBarcodeMode
            e.Property(x => x.OwnBarcodePrefix).HasMaxLength(4);
            e.Property(x => x.DuplicateBarcodes).HasMaxLength(10);       // DuplicateBarcodePolicy
            e.Property(x => x.ExpiredSale).HasMaxLength(10);             // ExpiredSalePolicy
            e.Property(x => x.SupplierPaymentTender).HasMaxLength(20);   // SupplierPaymentTender
            e.Property(x => x.LandedCostMethod).HasMaxLength(10);        // LandedCostMethod
            e.Property(x => x.SupplierReturnLimit).HasMaxLength(10);     // SupplierReturnLimitPolicy
            e.Property(x => x.PurchaseNumberPattern).HasMaxLength(40);   // doc-number patterns
            e.Property(x => x.SupplierReturnNumberPattern).HasMaxLength(40);
            e.Property(x => x.SupplierPaymentNumberPattern).HasMaxLength(40);
            e.Property(x => x.PurchaseNumberRestart).HasMaxLength(10);   // DocNumberRestart
            e.Property(x => x.DocumentLanguage).HasMaxLength(10);        // SaleReceiptLanguage
            e.Property(x => x.DocumentDateFormat).HasMaxLength(20);      // DocumentDateFormat
            e.Property(x => x.DocumentNumberGrouping).HasMaxLength(20);  // DocumentNumberGrouping
            e.Property(x => x.OpeningHoursJson).HasMaxLength(2000);
        });
        b.Entity<PurchaseReceipt>(e =>
        {
            e.Property(x => x.ChargesMethod).HasMaxLength(10);
            // Saved charges become a second Restrict child collection of the receipt, next to
            // Lines.
            e.HasMany(x => x.Charges).WithOne().HasForeignKey(c => c.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        // Bill receipt charges — the receipt's own surcharges, stored at save so a
        // corrected or amended receipt shows them and a reprint never recomputes.
        b.Entity<PurchaseCharge>(e =>
        {
            e.ToTable("purchase_charges");
            e.HasIndex(x => x.ReceiptId);
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Description).HasMaxLength(120);
            e.Property(x => x.MoneyAccountName).HasMaxLength(200);
        });
        // ApprovedByName has the same 120-character width on supplier returns and branch transfers
        // as on cash movements.
        b.Entity<SupplierReturn>(e => e.Property(x => x.ApprovedByName).HasMaxLength(120));
        b.Entity<BranchTransfer>(e => e.Property(x => x.ApprovedByName).HasMaxLength(120));
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.BackupCopyTo).HasMaxLength(260);
            e.Property(x => x.LastBackupVerifyNote).HasMaxLength(300);
            e.Property(x => x.LastBackupCopyError).HasMaxLength(400);
            e.Property(x => x.SyncPausedBy).HasMaxLength(120);
            e.Property(x => x.UrduNamesOnScreens).HasMaxLength(12); // UrduScreenPolicy
        });
        b.Entity<Device>(e =>
        {
            e.Property(x => x.PcUse).HasMaxLength(20);     // PcUse
            e.Property(x => x.SignInRoles).HasMaxLength(80); // comma-joined role names
        });

        // --- Payment-gateway settlement batches ---
        b.Entity<GatewaySettlement>(e =>
        {
            e.ToTable("gateway_settlements");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Settlements are looked up by provider and reference within a tenant. The index is
            // not unique, so a reference can appear on more than one settlement.
            e.HasIndex(x => new { x.TenantId, x.Provider, x.Reference });
            // SettlementDate is indexed for reads by settlement day.
            e.HasIndex(x => x.SettlementDate);
            e.Property(x => x.Number).HasMaxLength(60);
            e.Property(x => x.Provider).HasMaxLength(40);
            e.Property(x => x.Reference).HasMaxLength(80);
            e.Property(x => x.MoneyAccountCode).HasMaxLength(20);
            e.Property(x => x.MoneyAccountName).HasMaxLength(200);
            e.Property(x => x.DifferenceReason).HasMaxLength(400);
            // The named-fee parameters and the file channel.
            e.Property(x => x.FeeCategory).HasMaxLength(40);
            e.Property(x => x.FeeAccountCode).HasMaxLength(20);
            e.Property(x => x.Source).HasMaxLength(10);
            e.Property(x => x.FileName).HasMaxLength(200);
            // The statement trail.
            e.Property(x => x.Notes).HasMaxLength(400);
            e.Property(x => x.StaffName).HasMaxLength(120);
            e.Property(x => x.Status).HasMaxLength(20);
            e.Property(x => x.ReversedByName).HasMaxLength(120);
            e.Property(x => x.ReversalReason).HasMaxLength(400);
            // Settlement lines use Restrict, so a settlement with lines cannot be deleted.
            e.HasMany(x => x.Lines).WithOne()
                .HasForeignKey(l => l.SettlementId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<GatewaySettlementLine>(e =>
        {
            e.ToTable("gateway_settlement_lines");
            // Line numbers are unique within a settlement.
            e.HasIndex(x => new { x.SettlementId, x.LineNo }).IsUnique();
            e.HasIndex(x => x.PaymentIntentId);
            e.Property(x => x.Kind).HasMaxLength(10);   // gateway line ids
            e.Property(x => x.Reference).HasMaxLength(80);
            e.Property(x => x.SaleNumber).HasMaxLength(60);
            e.Property(x => x.ClearingAccountCode).HasMaxLength(20);
            e.Property(x => x.Match).HasMaxLength(10);  // SettlementMatchVerdict ids
            e.Property(x => x.MatchReason).HasMaxLength(400);
            // A payment intent named on any settlement line cannot be deleted.
            e.HasOne<PaymentIntent>().WithMany()
                .HasForeignKey(x => x.PaymentIntentId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Gateway push notices (webhook log + idempotency record) ---
        b.Entity<GatewayNotice>(e =>
        {
            e.ToTable("gateway_notices");
            e.Property(x => x.Id).ValueGeneratedNever(); // replica-minted, own id space
            // Notices are read in sequence order; the index is not unique.
            e.HasIndex(x => x.Sequence);
            e.HasIndex(x => x.PaymentIntentId);
            e.HasIndex(x => x.Status);
            e.Property(x => x.Provider).HasMaxLength(40);
            e.Property(x => x.ProviderEventId).HasMaxLength(100);
            e.Property(x => x.Type).HasMaxLength(40);
            e.Property(x => x.MerchantReference).HasMaxLength(100);
            e.Property(x => x.ProviderIntentId).HasMaxLength(100);
            e.Property(x => x.TransactionReference).HasMaxLength(100);
            e.Property(x => x.RefundReference).HasMaxLength(100);
            e.Property(x => x.FailureCode).HasMaxLength(100);
            e.Property(x => x.Status).HasMaxLength(20);
            e.Property(x => x.Detail).HasMaxLength(400);
        });
        b.Entity<PaymentIntent>(e =>
        {
            // This block adds to the PaymentIntent configured earlier. SettlementId finds the
            // intents one settlement covered, and ProviderReference finds an intent from the
            // provider's reference.
            e.HasIndex(x => x.SettlementId);
            e.HasIndex(x => x.ProviderReference);
            e.Property(x => x.GrossAccountCode).HasMaxLength(20);
            e.Property(x => x.ProviderRefundReference).HasMaxLength(100);
        });
        b.Entity<StoreSettings>(e => e.Property(x => x.QuickAddMode).HasMaxLength(10));
        // Product is extended here with till-related columns. The NeedsReview index puts TenantId
        // first, so a per-tenant filter on that flag can seek.
        b.Entity<Product>(e =>
        {
            e.Property(x => x.AddedAtTillBy).HasMaxLength(200);        // staff:<guid>, at most 6+36
            e.Property(x => x.ReviewedBy).HasMaxLength(120);           // "Name (staff:<guid>)"
            e.HasIndex(x => new { x.TenantId, x.NeedsReview });        // the filter chip
            e.Property(x => x.TillBarcode).HasMaxLength(48);           // <= 32 (store ceiling) + prefix
            e.Property(x => x.TillBarcodeUnit).HasMaxLength(16);       // a unit CODE
            e.Property(x => x.TillBarcodeBy).HasMaxLength(200);        // staff:<guid>, <= 6+36
        });

        // --- Purchase later charges ---
        b.Entity<PurchaseLaterCharge>(e =>
        {
            // Charges added to a receipt after it was saved. Snapshots (names,
            // account name) are stored at save so a change of supplier or account
            // never rewrites the charge's own reading.
            e.ToTable("purchase_later_charges");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            e.HasIndex(x => x.CommandId).IsUnique();
            // Later charges are read per receipt.
            e.HasIndex(x => x.ReceiptId);
            e.Property(x => x.Number).HasMaxLength(60);
            e.Property(x => x.ReceiptNumber).HasMaxLength(60);
            e.Property(x => x.SupplierName).HasMaxLength(200);
            e.Property(x => x.Method).HasMaxLength(10);
            e.Property(x => x.Reference).HasMaxLength(60);
            e.Property(x => x.Notes).HasMaxLength(400);
            e.Property(x => x.StaffName).HasMaxLength(120);
            e.Property(x => x.VoidedByName).HasMaxLength(120);
            e.Property(x => x.VoidReason).HasMaxLength(400);
            // A receipt with later charges cannot be deleted.
            e.HasOne<PurchaseReceipt>().WithMany().HasForeignKey(x => x.ReceiptId)
                .OnDelete(DeleteBehavior.Restrict);
            // Items and lines are both children of the charge with Restrict, so a charge with
            // either cannot be deleted.
            e.HasMany(x => x.Items).WithOne().HasForeignKey(i => i.ChargeId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.ChargeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PurchaseLaterChargeItem>(e =>
        {
            // The charge's individual items, stamped so they stay reprintable.
            e.ToTable("purchase_later_charge_items");
            // Item line numbers are unique within a charge.
            e.HasIndex(x => new { x.ChargeId, x.LineNo }).IsUnique();
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Description).HasMaxLength(120);
            e.Property(x => x.MoneyAccountName).HasMaxLength(200);
            e.Property(x => x.AccountCode).HasMaxLength(20);
        });
        b.Entity<PurchaseLaterChargeLine>(e =>
        {
            // The lines whose cost the charge raised — the void's redo plan.
            e.ToTable("purchase_later_charge_lines");
            // Line numbers are unique within a charge, and ReceiptLineId finds the charges that
            // touched one receipt line.
            e.HasIndex(x => new { x.ChargeId, x.LineNo }).IsUnique();
            e.HasIndex(x => x.ReceiptLineId);
            e.Property(x => x.Description).HasMaxLength(300);
            e.Property(x => x.BaseUnitCode).HasMaxLength(16);
        });

        // --- Stock lots (batch + expiry) ---
        b.Entity<StockLot>(e =>
        {
            // One row per (location, product, state, batch-or-sentinel): identity is
            // the key, never a name.
            e.ToTable("stock_lots");
            // Because the database enforces this, a second lot row for the same location, product,
            // state and LotKey fails. A lot change must find and update the existing row.
            e.HasIndex(x => new { x.LocationId, x.ProductId, x.State, x.LotKey }).IsUnique();
            e.HasIndex(x => new { x.ProductId, x.State });  // FEFO walk
            e.HasIndex(x => x.ExpiryDate);                  // near-expiry review
            e.Property(x => x.BatchNo).HasMaxLength(40);
            e.Property(x => x.LotKey).HasMaxLength(60);
            e.Property(x => x.FirstSourceType).HasMaxLength(40);
            e.Property(x => x.FirstSourceNumber).HasMaxLength(60);
        });
        b.Entity<StockLotMove>(e =>
        {
            // Every lot delta writes here. EVERY ledger row names its document or
            // count — nothing is authored from nothing.
            e.ToTable("stock_lot_moves");
            // Moves are read per lot.
            e.HasIndex(x => x.LotId);
            e.HasIndex(x => new { x.SourceType, x.SourceId });
            // SourceLineId finds the moves written by one document line.
            e.HasIndex(x => x.SourceLineId);
            e.Property(x => x.SourceType).HasMaxLength(40);
            // A lot with moves cannot be deleted.
            e.HasOne<StockLot>().WithMany().HasForeignKey(x => x.LotId).OnDelete(DeleteBehavior.Restrict);
        });
        // StockCountLine is configured above; this block adds its lot breakdown as a Restrict
        // child collection.
        b.Entity<StockCountLine>(e =>
        {
            // Tracked products break the counted quantity into lots.
            e.HasMany(x => x.Lots).WithOne().HasForeignKey(l => l.CountLineId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<StockCountLot>(e =>
        {
            e.ToTable("stock_count_lots");
            e.HasIndex(x => new { x.CountLineId, x.LotKey }).IsUnique(); // one breakdown row per batch
            e.Property(x => x.BatchNo).HasMaxLength(40);
            e.Property(x => x.LotKey).HasMaxLength(60);
        });
        // BatchNo on receipt lines and adjustment lines uses the same 40-character width as
        // StockLot.BatchNo.
        b.Entity<PurchaseReceiptLine>(e => e.Property(x => x.BatchNo).HasMaxLength(40));
        b.Entity<StockAdjustmentLine>(e => e.Property(x => x.BatchNo).HasMaxLength(40));
        // Correction chaining: the CorrectsNumber at-a-glance reference.
        b.Entity<StockAdjustment>(e =>
        {
            e.HasIndex(x => x.CorrectsAdjustmentId); // the full void's depth guard
            e.Property(x => x.CorrectsNumber).HasMaxLength(60);
        });
        b.Entity<StockAdjustmentLine>(e =>
        {
            e.HasIndex(x => x.CorrectsLineId);       // the guard sums by line
        });
        b.Entity<SupplierReturn>(e =>
        {
            e.Property(x => x.VoidedByName).HasMaxLength(120);
            e.Property(x => x.VoidReason).HasMaxLength(500);
        });
        b.Entity<SupplierReturnLine>(e =>
        {
            // Return lines can be found by the receipt they came from.
            e.HasIndex(x => x.FromReceiptId);
            e.Property(x => x.FromReceiptNumber).HasMaxLength(60);
        });

        // --- Receipt supplier change ---
        b.Entity<PurchaseSupplierChange>(e =>
        {
            // A receipt may move to its true supplier; every change is kept with
            // which supplier used to own it, by whom, when, and why.
            e.ToTable("purchase_supplier_changes");
            e.HasIndex(x => x.ReceiptId);
            // The command id is unique, so one command records at most one supplier change.
            e.HasIndex(x => x.CommandId).IsUnique();
            e.Property(x => x.FromSupplierName).HasMaxLength(200);
            e.Property(x => x.ToSupplierName).HasMaxLength(200);
            e.Property(x => x.Reason).HasMaxLength(500);
            e.Property(x => x.StaffName).HasMaxLength(120);
            e.HasOne<PurchaseReceipt>().WithMany()
                .HasForeignKey(x => x.ReceiptId).OnDelete(DeleteBehavior.Restrict);
            // FromSupplierId and ToSupplierId are two separate Restrict relationships to Supplier.
            // A supplier named on either side of any change cannot be deleted.
            e.HasOne<Supplier>().WithMany()
                .HasForeignKey(x => x.FromSupplierId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Supplier>().WithMany()
                .HasForeignKey(x => x.ToSupplierId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Transfer line lots ---
        b.Entity<BranchTransferLine>(e => e.Property(x => x.LotsJson).HasMaxLength(4000));
        // Incoming lines use the same 4000-character LotsJson width as outgoing branch transfer
        // lines.
        b.Entity<IncomingTransferLine>(e => e.Property(x => x.LotsJson).HasMaxLength(4000));
        b.Entity<IncomingTransfer>(e => e.Property(x => x.SenderInStorePrefix).HasMaxLength(2));

        // IncomingTransferLine is configured in three blocks, and all of them add to the same
        // entity.
        b.Entity<IncomingTransferLine>(e =>
        {
            e.Property(x => x.UnitCode).HasMaxLength(16);
            e.Property(x => x.MatchedBy).HasMaxLength(16);
        });

        // --- Transfer item mappings ---
        // The local product matched to one sending branch's product.
        b.Entity<TransferItemMap>(e =>
        {
            e.ToTable("transfer_item_maps");
            // There is one mapping per sender product per sending branch within a tenant, so
            // mapping that product again must update the row.
            e.HasIndex(x => new { x.TenantId, x.FromStoreBranchId, x.SenderProductId }).IsUnique();
            e.Property(x => x.SenderTitle).HasMaxLength(200);
            // A local product used in any mapping cannot be deleted.
            e.HasOne<Product>().WithMany()
                .HasForeignKey(x => x.LocalProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Credential history (reuse guard) ---
        b.Entity<StaffCredentialHistory>(e =>
        {
            e.ToTable("staff_credential_history");
            // Rows are ordered per staff member and credential kind by replacement time, so the
            // latest replaced hashes can be read without a scan.
            e.HasIndex(x => new { x.StaffId, x.Kind, x.ReplacedAtUtc });
            e.Property(x => x.Kind).HasMaxLength(10);     // "pin" | "password"
            e.Property(x => x.Hash).HasMaxLength(200);
            // Deleting a staff member removes their credential history through Cascade.
            e.HasOne<Staff>().WithMany()
                .HasForeignKey(x => x.StaffId).OnDelete(DeleteBehavior.Cascade);
        });

        // --- Shared-till user pin ---
        b.Entity<StaffPcRule>(e =>
        {
            // A staff member's rule for one pc. A removed staff member takes their
            // rules along; a pc with rules cannot be removed.
            e.ToTable("staff_pc_rules");
            e.HasKey(x => new { x.StaffId, x.DeviceId });
            // The key leads with StaffId, so this separate index is what serves lookups by device
            // alone.
            e.HasIndex(x => x.DeviceId);
            e.Property(x => x.Rule).HasMaxLength(8);
            e.HasOne<Staff>().WithMany()
                .HasForeignKey(x => x.StaffId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Device>().WithMany()
                .HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- Cloud backup uploads (offsite half of the PC backup) ---
        b.Entity<CloudBackupUpload>(e =>
        {
            e.ToTable("cloud_backup_uploads");
            // Uploads are read by state.
            e.HasIndex(x => x.State);
            e.HasIndex(x => x.FileName);                 // restore lookups
            e.Property(x => x.FileName).HasMaxLength(200);
            e.Property(x => x.Label).HasMaxLength(60);   // BackupLabel
            e.Property(x => x.Sha256).HasMaxLength(64);
            e.Property(x => x.State).HasMaxLength(12);   // BackupUploadState ids
            e.Property(x => x.Error).HasMaxLength(600);
        });
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.BackupTimes).HasMaxLength(40);
            e.Property(x => x.ResendStartedBy).HasMaxLength(120);   // staff:<guid> or device:<guid>
            e.Property(x => x.ResendOutcome).HasMaxLength(12);      // ResendOutcome ids
            e.Property(x => x.ResendNote).HasMaxLength(600);
        });

        // --- Customer groups ---
        b.Entity<CustomerGroup>(e =>
        {
            e.ToTable("customer_groups");
            // Group names are unique per tenant.
            e.HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
            e.Property(x => x.Name).HasMaxLength(60);
            // A stale copy of a group fails to save because of this concurrency check.
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        b.Entity<Customer>(e =>
        {
            // Find a group's members without a scan.
            e.HasIndex(x => x.GroupId);
        });

        // --- Late-payment charges ---
        b.Entity<LatePaymentCharge>(e =>
        {
            e.ToTable("late_payment_charges");
            e.HasIndex(x => new { x.TenantId, x.Number }).IsUnique();
            // This index only speeds those reads. It is not unique, so the database itself does
            // not stop a second charge for the same customer and source.
            e.HasIndex(x => new { x.CustomerId, x.SourceId });  // the one-per-source reads
            // Unlike the CommandId indexes on receipts and adjustments, this one is not unique.
            e.HasIndex(x => x.CommandId);
            e.HasIndex(x => x.BusinessDate);                     // today-register reads
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.SourceType).HasMaxLength(40);      // LatePaymentChargeSourceType.ToWire
            e.Property(x => x.BillNumber).HasMaxLength(60);
            e.Property(x => x.Kind).HasMaxLength(10);            // LatePaymentChargeKind.ToWire
            e.Property(x => x.StaffName).HasMaxLength(120);
            e.Property(x => x.VoidedByName).HasMaxLength(120);
            e.Property(x => x.VoidReason).HasMaxLength(300);
            // A customer with late-payment charges cannot be deleted.
            e.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        });

        // --- SMS balance reminders ---
        b.Entity<SmsReminder>(e =>
        {
            e.ToTable("sms_reminders");
            e.HasIndex(x => new { x.CustomerId, x.RequestedOn });      // dedupe + per-customer history
            e.HasIndex(x => new { x.Status, x.NextAttemptAtUtc });     // the pump's work query
            e.HasIndex(x => x.RequestedAtUtc);                         // today-register read
            // The CommandId index here is not unique either.
            e.HasIndex(x => x.CommandId);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.Mobile).HasMaxLength(12);
            e.Property(x => x.MobileMasked).HasMaxLength(20);
            e.Property(x => x.Status).HasMaxLength(10);
            e.Property(x => x.RequestedByName).HasMaxLength(120);
            e.Property(x => x.ProviderId).HasMaxLength(60);
            e.Property(x => x.ProviderReply).HasMaxLength(200);
            e.Property(x => x.Failure).HasMaxLength(400);
            e.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        });
        // Settings add-on columns.
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.LateChargeKind).HasMaxLength(10);
            e.Property(x => x.SmsApiKeyHint).HasMaxLength(8);          // the vault's display hint
            e.Property(x => x.SmsSenderId).HasMaxLength(20);
            e.Property(x => x.SmsTemplateId).HasMaxLength(40);
            e.Property(x => x.SmsVarName).HasMaxLength(40);
            e.Property(x => x.SmsVarAmount).HasMaxLength(40);
            e.Property(x => x.SmsVarShop).HasMaxLength(40);
            e.Property(x => x.SmsVarDays).HasMaxLength(40);
        });

        // --- Restore + recovery ---
        b.Entity<StoreSettings>(e =>
        {
            e.Property(x => x.RestoreFinishedBy).HasMaxLength(120);
            e.Property(x => x.RestoreFinishedHow).HasMaxLength(10);
            e.Property(x => x.RecoveryState).HasMaxLength(10);
            e.Property(x => x.RecoveryNote).HasMaxLength(600);
            e.Property(x => x.RecoveryBy).HasMaxLength(120);
        });
        b.Entity<RecoveryItem>(e =>
        {
            e.ToTable("recovery_items");
            // EventId is unique, so each event yields at most one recovery item.
            e.HasIndex(x => x.EventId).IsUnique();
            // Recovery items are read in sequence order.
            e.HasIndex(x => x.Sequence);
            e.Property(x => x.EventType).HasMaxLength(64);
            e.Property(x => x.Number).HasMaxLength(60);
            e.Property(x => x.Summary).HasMaxLength(300);
            e.Property(x => x.Reason).HasMaxLength(600);
            e.Property(x => x.HandledBy).HasMaxLength(120);
        });

        // --- Billing scales: what was pushed to which scale (values + hashes),
        // the scale's PLU index, and each captured sale record's disposition. ---
        b.Entity<BillingScale>(e =>
        {
            e.ToTable("billing_scales");
            // Scales are read per tenant and branch.
            e.HasIndex(x => new { x.TenantId, x.BranchId });
            e.HasIndex(x => x.CounterId);
            // A counter with a scale attached cannot be deleted.
            e.HasOne<Counter>().WithMany().HasForeignKey(x => x.CounterId)
                .OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.Name).HasMaxLength(60);
            e.Property(x => x.Model).HasMaxLength(40);
            e.Property(x => x.Protocol).HasMaxLength(20);
            e.Property(x => x.Connection).HasMaxLength(10);
            e.Property(x => x.Host).HasMaxLength(100);
            e.Property(x => x.ComPort).HasMaxLength(20);
            e.Property(x => x.WeightUnit).HasMaxLength(5);
            e.Property(x => x.BarcodeFlag).HasMaxLength(2);
            e.Property(x => x.RecordsMode).HasMaxLength(5);
            e.Property(x => x.KeysSentHash).HasMaxLength(64);
            e.Property(x => x.KeysConfirmedBy).HasMaxLength(120);
            e.Property(x => x.TakenOverBy).HasMaxLength(120);
            e.Property(x => x.LastError).HasMaxLength(600);
        });
        b.Entity<BillingScaleItem>(e =>
        {
            // PLU is scale-local — unique per scale, not tenant-wide.
            e.ToTable("billing_scale_items");
            e.HasIndex(x => new { x.ScaleId, x.Plu }).IsUnique()
                .HasDatabaseName("ux_billing_scale_items_scale_plu");
            // Scale items can be found per product across scales.
            e.HasIndex(x => x.ProductId);
            // A scale with items cannot be deleted.
            e.HasOne<BillingScale>().WithMany().HasForeignKey(x => x.ScaleId)
                .OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.NameOnScale).HasMaxLength(80);
            e.Property(x => x.SentHash).HasMaxLength(64);
            e.Property(x => x.TriedHash).HasMaxLength(64);
            e.Property(x => x.Status).HasMaxLength(10);
            e.Property(x => x.Error).HasMaxLength(400);
        });
        b.Entity<BillingScaleRecord>(e =>
        {
            // (scale, epoch, recordNo) is the scale's own dedupe key — a second
            // writer of the same record hits the unique index.
            e.ToTable("billing_scale_records");
            e.HasIndex(x => new { x.ScaleId, x.Epoch, x.RecordNo }).IsUnique()
                .HasDatabaseName("ux_billing_scale_records_scale_epoch_no");
            // Records are read per scale, filtered by status.
            e.HasIndex(x => new { x.ScaleId, x.Status });
            e.HasIndex(x => new { x.ScaleId, x.Plu });
            // DocumentId finds the records tied to one document.
            e.HasIndex(x => x.DocumentId);
            e.HasIndex(x => x.BusinessDate);
            e.HasOne<BillingScale>().WithMany().HasForeignKey(x => x.ScaleId)
                .OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.Raw).HasMaxLength(200);
            e.Property(x => x.Body).HasMaxLength(60);
            e.Property(x => x.Kind).HasMaxLength(10);
            e.Property(x => x.SoldAtLocal).HasMaxLength(16);
            e.Property(x => x.UnitCode).HasMaxLength(16);
            e.Property(x => x.Status).HasMaxLength(10);
            e.Property(x => x.Problem).HasMaxLength(600);
            e.Property(x => x.MappedBy).HasMaxLength(120);
            e.Property(x => x.DocumentNumber).HasMaxLength(60);
            e.Property(x => x.DismissedBy).HasMaxLength(120);
            e.Property(x => x.DismissReason).HasMaxLength(300);
        });

        // This is called last, so it sees every entity type, property and index declared above.
        // Moving it earlier would leave later declarations outside whatever it applies.
        ApplyConventions(b);
    }
}
