/*
 * Builds the read-only data behind a product page: stock per location with its lots, sale or
 * purchase history, and price-list coverage. Each public method checks the actor's permissions and
 * confirms the product belongs to the actor's tenant. It then reads untracked rows and shapes the
 * DTOs in memory. StockAsync runs the core stock query and then passes the whole result through
 * CostMask.Apply with the actor. The clock supplies the business date used both for days-to-expiry
 * on lots and for price-list in-force checks.
 */
using PriveLio.Application.Identity;
using PriveLio.Application.Sync;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;

using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed class ProductPageService
{
    private readonly IStoreDb db;
    private readonly IClock clock;

    public ProductPageService(IStoreDb db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public async Task<ProductStockDto> StockAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        ProductStockDto value = await StockCoreAsync(actor, productId, ct);
        return CostMask.Apply(actor, value);
    }

    private async Task<ProductStockDto> StockCoreAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        // The permission check runs before any query, so an actor without it triggers no database
        // reads.
        actor.Require("stock.view");
        // Filtering on the tenant in the lookup means a product owned by another tenant raises the
        // same NotFoundException as an unknown id.
        Product p = await db.Products.AsNoTracking().Include((Product x) => x.Units).SingleOrDefaultAsync((Product x) => x.Id == productId && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", productId);
        // SingleAsync throws unless exactly one settings row is visible; its DefaultLocationId
        // marks the shop floor.
        StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        List<Location> list = await db.Locations.AsNoTracking().Where((Location l) => l.BranchId == actor.BranchId).OrderBy((Location l) => l.Code)
            .ToListAsync(ct);
        List<StockBalance> balances = await db.StockBalances.AsNoTracking().Where((StockBalance b) => b.TenantId == actor.TenantId && b.ProductId == productId)
            .ToListAsync(ct);
        IOrderedEnumerable<ProductPlaceStockDto> source = from x in list.Select(delegate(Location l)
            {
                List<StockBalance> list2 = balances.Where((StockBalance b) => b.LocationId == l.Id).ToList();
                // Each place row holds sellable quantity, non-sellable quantity and the value of
                // all states. Example: sellable 10 worth 50 plus damaged 2 worth 8 at one location
                // gives (10, 2, 58).
                return new ProductPlaceStockDto(l.Id, l.Name, l.Id == settings.DefaultLocationId, list2.Where((StockBalance b) => b.State == StockState.Sellable).Sum((StockBalance b) => b.QtyBase), list2.Where((StockBalance b) => b.State != StockState.Sellable).Sum((StockBalance b) => b.QtyBase), list2.Sum((StockBalance b) => b.Value));
            })
            orderby x.IsShopFloor descending
            select x;
        // ThenBy keeps the shop-floor-first order and sorts the remaining rows by their Location
        // value, which was filled from the location name.
        List<ProductPlaceStockDto> places = source.ThenBy((ProductPlaceStockDto x) => x.Location).ToList();
        // On-hand quantity and the value used for average cost count sellable stock only. Example:
        // 10 sellable units worth 50 give an average cost of 5.0000 after rounding to four places.
        decimal onHand = balances.Where((StockBalance b) => b.State == StockState.Sellable).Sum((StockBalance b) => b.QtyBase);
        decimal value = balances.Where((StockBalance b) => b.State == StockState.Sellable).Sum((StockBalance b) => b.Value);
        // Casting to DateOnly? makes FirstOrDefaultAsync yield null rather than a default date
        // when the product has no posted sale.
        DateOnly? fromDate = await (from l in db.SaleLines.AsNoTracking()
            where l.ProductId == productId
            join s in db.Sales.AsNoTracking().Where((Sale x) => x.Status == DocumentStatus.Posted && x.TenantId == actor.TenantId)
            on l.SaleId equals s.Id
            select s.BusinessDate into d
            orderby d descending
            select (DateOnly?)d).FirstOrDefaultAsync(ct);
        // Finds the newest inbound date from purchase receipts or branch-receipt transfers. Any
        // movement whose source also has a PurchaseVoid movement is skipped.
        DateOnly? fromOut = await db.InventoryMovements.AsNoTracking().Where((InventoryMovement m) =>
            m.TenantId == actor.TenantId && m.ProductId == productId
            && (m.Type == MovementType.PurchaseReceipt || (m.Type == MovementType.TransferIn && m.SourceType == "branch_receipt"))
            && !db.InventoryMovements.Any((InventoryMovement v) => v.SourceId == m.SourceId && v.Type == MovementType.PurchaseVoid))
            .OrderByDescending((InventoryMovement m) => m.BusinessDate).Select((InventoryMovement m) => (DateOnly?)m.BusinessDate)
            .FirstOrDefaultAsync(ct);
        // Reuses the shared lookup with a one-item set. A product never received is absent from
        // the map, so lastPurchase and both fields taken from it are null.
        Dictionary<Guid, LastPurchase> value2 = await LastPurchasesAsync(db, actor.TenantId, [productId], ct);
        LastPurchase lastPurchase = value2.GetValueOrDefault(productId);
        // Total quantity and total value cover every state, while average cost and the low-stock
        // flag use only the sellable figures.
        return new ProductStockDto(p.Id, p.Sku, p.Title, p.Variant, p.BaseUnit.Code, balances.Sum((StockBalance b) => b.QtyBase), onHand, balances.Where((StockBalance b) => b.State != StockState.Sellable).Sum((StockBalance b) => b.QtyBase), balances.Sum((StockBalance b) => b.Value), Math.Round(Valuation.AverageUnitCost(onHand, value), 4), p.ReorderLevelQty, ProductFilters.IsLow(onHand, p.ReorderLevelQty), fromDate, fromOut, lastPurchase?.Supplier, lastPurchase?.CostPerBase, places, await LotsAsync(p, list, settings.DefaultLocationId, ct), p.TrackExpiry);
    }

    /// <summary>
    /// Returns null rather than an empty list when expiry is not tracked or the product is not
    /// goods. This lets the DTO tell "not tracked" apart from "no lots".
    /// </summary>
    private async Task<IReadOnlyList<StockLotDto>> LotsAsync(Product p, IReadOnlyList<Location> locations, Guid shopFloor, CancellationToken ct)
    {
        if (!p.TrackExpiry || p.Kind != ProductKind.Goods)
        {
            return null;
        }
        DateOnly today = clock.BusinessDate(clock.UtcNow);
        // Names come only from the branch locations passed in. Lots elsewhere show "?" and have a
        // null sort key, which orders them before named non-shop-floor locations.
        Dictionary<Guid, string> names = locations.ToDictionary((Location l) => l.Id, (Location l) => l.Name);
        // Only lots with a positive quantity are read. They are grouped by location with the shop
        // floor first, then by state in enum order, and each state's lots are ordered by
        // Lots.Fefo. Days left is expiry minus today, e.g. expiry on the 10th and today the 3rd
        // gives 7; past-expiry lots give negative numbers.
        return (from l in await db.StockLots.AsNoTracking().Where((StockLot l) => l.ProductId == p.Id && l.QtyBase > 0m).ToListAsync(ct)
            group l by l.LocationId into g
            orderby (g.Key != shopFloor) ? 1 : 0, names.GetValueOrDefault(g.Key)
            select g).SelectMany((IGrouping<Guid, StockLot> g) => from s in g.GroupBy((StockLot l) => l.State).OrderBy((IGrouping<StockState, StockLot> s) => s.Key)
            from lot in Lots.Fefo(s)
            select lot).Select((StockLot l) => new StockLotDto(l.LocationId, names.GetValueOrDefault(l.LocationId) ?? "?", l.State.ToString().ToLowerInvariant(), l.ExpiryDate, l.BatchNo, l.QtyBase, l.ExpiryDate.HasValue ? new int?(l.ExpiryDate.Value.DayNumber - today.DayNumber) : null, l.FirstReceivedOn, l.FirstSourceNumber)).ToList();
    }

    /// <summary>
    /// A null productIds reads every product's receipt lines. All matching posted lines are loaded
    /// into memory, and the newest per product is picked by PostedAtUtc, with ties going to the
    /// highest LineNo.
    /// </summary>
    internal static async Task<Dictionary<Guid, LastPurchase>> LastPurchasesAsync(IStoreDb db, Guid tenantId, IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        IQueryable<PurchaseReceiptLine> lines = db.PurchaseReceiptLines.AsNoTracking();
        if (productIds != null)
        {
            lines = lines.Where((PurchaseReceiptLine l) => productIds.Contains(l.ProductId));
        }
        var list = await (from l in lines
            join r in db.PurchaseReceipts.AsNoTracking().Where((PurchaseReceipt r) => r.TenantId == tenantId && r.Status == DocumentStatus.Posted)
            on l.ReceiptId equals r.Id
            select new { ProductId = l.ProductId, BusinessDate = r.BusinessDate, PostedAtUtc = r.PostedAtUtc, SupplierName = r.SupplierName, UnitCost = l.UnitCost, Factor = l.Factor, LineNo = l.LineNo }).ToListAsync(ct);
        return list.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g =>
        {
            var obj = g.OrderByDescending(r => r.PostedAtUtc).ThenByDescending(r => r.LineNo)
                .First();
            // Cost per base unit is unit cost divided by the unit factor, with a zero factor
            // treated as 1. Example: 24 per box of 12 gives 2 after Money.Round.
            return new LastPurchase(obj.BusinessDate, obj.SupplierName, Money.Round(obj.UnitCost / ((obj.Factor == 0m) ? 1m : obj.Factor)));
        });
    }

    public async Task<ProductHistoryDto> HistoryAsync(Actor actor, Guid productId, string kind, DateOnly? from, DateOnly? to, int page, int pageSize, CancellationToken ct)
    {
        // A null kind means sales. Input is trimmed and compared case-insensitively, and any other
        // value fails validation under the "kind" key.
        bool isSales = (kind ?? "sales").Trim().ToLowerInvariant() switch
        {
            "sales" => true,
            "purchases" => false,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object> { ["kind"] = "Choose sales or purchases." })
        };
        // Sales history needs reports.view, while purchase history accepts any one of three
        // permissions.
        if (isSales)
        {
            actor.Require("reports.view");
        }
        else
        {
            actor.RequireAny("purchase.post", "payment.make", "reports.view");
        }
        // Date-order validation applies only when both bounds are given; either bound alone
        // filters open-ended.
        if (from.HasValue && to.HasValue && to.Value < from.Value)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object> { ["to"] = "The end date is before the start date." });
        }
        // Input validation runs before this existence check, so bad parameters are reported even
        // for an unknown product.
        if (!await db.Products.AsNoTracking().AnyAsync((Product p) => p.Id == productId && p.TenantId == actor.TenantId, ct))
        {
            throw new NotFoundException("Product", productId);
        }
        // Out-of-range paging is corrected rather than rejected: page 0 becomes 1, and a page size
        // of 0 or 500 becomes 1 or 200.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        List<ProductHistoryRowDto> list;
        if (isSales)
        {
            // Both date bounds are inclusive and apply to the header's business date.
            IQueryable<Sale> queryable = db.Sales.AsNoTracking().Where((Sale s) => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId);
            if (from.HasValue)
            {
                DateOnly from2 = from.Value;
                queryable = queryable.Where((Sale s) => s.BusinessDate >= from2);
            }
            if (to.HasValue)
            {
                DateOnly to2 = to.Value;
                queryable = queryable.Where((Sale s) => s.BusinessDate <= to2);
            }
            // Sale rows have no free quantity. The price source is converted through
            // SaleService.Snake, and the note is the discount reason or, failing that, the price
            // note.
            list = (from x in await (from l in db.SaleLines.AsNoTracking()
                where l.ProductId == productId
                join s in queryable on l.SaleId equals s.Id
                select new
                {
                    Line = l,
                    Id = s.Id,
                    Number = s.Number,
                    BusinessDate = s.BusinessDate,
                    PostedAtUtc = s.PostedAtUtc,
                    CustomerName = s.CustomerName,
                    StaffName = s.StaffName
                }).ToListAsync(ct)
                select new ProductHistoryRowDto(x.Id, x.Number, x.BusinessDate, x.PostedAtUtc, x.CustomerName, x.StaffName, x.Line.UnitCode, x.Line.Qty, 0m, x.Line.BaseQty, x.Line.UnitPrice, SaleService.Snake(x.Line.PriceSource), x.Line.Discount, x.Line.Net, x.Line.ReturnedBaseQty, x.Line.DiscountReason ?? x.Line.PriceNote)).ToList();
        }
        else
        {
            IQueryable<PurchaseReceipt> receipts = db.PurchaseReceipts.AsNoTracking().Where((PurchaseReceipt r) => r.TenantId == actor.TenantId && r.Status == DocumentStatus.Posted);
            if (from.HasValue)
            {
                DateOnly from2 = from.Value;
                receipts = receipts.Where((PurchaseReceipt r) => r.BusinessDate >= from2);
            }
            if (to.HasValue)
            {
                DateOnly to2 = to.Value;
                receipts = receipts.Where((PurchaseReceipt r) => r.BusinessDate <= to2);
            }
            var rawRows = await (from l in db.PurchaseReceiptLines.AsNoTracking()
                where l.ProductId == productId
                join r in receipts
                    on l.ReceiptId equals r.Id
                select new
                {
                    Line = l,
                    Id = r.Id,
                    Number = r.Number,
                    BusinessDate = r.BusinessDate,
                    PostedAtUtc = r.PostedAtUtc,
                    SupplierName = r.SupplierName,
                    SupplierInvoiceNo = r.SupplierInvoiceNo,
                    StaffId = r.StaffId
                }).ToListAsync(ct);
            // Staff names are fetched in a second query from the distinct staff ids. An id with no
            // matching staff row yields a null name.
            List<Guid> staffIds = rawRows.Select(x => x.StaffId).Distinct().ToList();
            Dictionary<Guid, string> staff = await db.Staff.AsNoTracking().Where((Staff s) => staffIds.Contains(s.Id))
                .ToDictionaryAsync((Staff s) => s.Id, (Staff s) => s.DisplayName, ct);
            // Purchase rows carry no price source and no returned quantity. The supplier invoice
            // number takes the note slot.
            list = rawRows.Select(x => new ProductHistoryRowDto(x.Id, x.Number, x.BusinessDate, x.PostedAtUtc, x.SupplierName, staff.GetValueOrDefault(x.StaffId), x.Line.UnitCode, x.Line.Qty, x.Line.FreeQty, x.Line.BaseQty, x.Line.UnitCost, null, x.Line.Discount, x.Line.Net, 0m, x.SupplierInvoiceNo)).ToList();
        }
        // The whole result is sorted in memory, newest posting first with ties broken by number.
        // Paging happens afterwards, so totals and count cover every matching row, not just the
        // page.
        list = (from r in list
            orderby r.PostedAtUtc descending, r.Number
            select r).ToList();
        // Example: page 3 with size 20 skips 40 rows. The quantity total subtracts returned base
        // quantity, which is always 0 for purchases.
        return new ProductHistoryDto(isSales ? "sales" : "purchases", list.Skip((page - 1) * pageSize).Take(pageSize)
            .ToList(), page, pageSize, list.Count, list.Sum((ProductHistoryRowDto r) => r.BaseQty - r.ReturnedBaseQty), list.Sum((ProductHistoryRowDto r) => r.Net));
    }

    public async Task<IReadOnlyList<ProductPriceListDto>> PriceListsAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        // Requires any one of three permissions.
        actor.RequireAny("sale.post", "pricing.manage", "reports.view");
        Product p = await db.Products.AsNoTracking().Include((Product x) => x.Units)
            .SingleOrDefaultAsync((Product x) => x.Id == productId && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", productId);
        DateOnly asOf = clock.BusinessDate(clock.UtcNow);
        // Every price list of the tenant is loaded with its items and rules, whether or not it is
        // in force.
        List<PriceList> lists = await db.PriceLists.AsNoTracking().Include((PriceList l) => l.Items)
            .Include((PriceList l) => l.Rules)
            .Where((PriceList l) => l.TenantId == actor.TenantId)
            .ToListAsync(ct);
        List<Guid> ids = lists.Select((PriceList l) => l.Id).ToList();
        // Counts customers per price list; a list with no customers is absent from the map and
        // reads as 0 below.
        Dictionary<Guid, int> customerCounts = (await db.Customers.AsNoTracking().Where((Customer c) => c.PriceListId != null && ids.Contains(c.PriceListId.Value)).Select((Customer c) => c.PriceListId.Value)
            .ToListAsync(ct)).GroupBy((Guid x) => x).ToDictionary((IGrouping<Guid, Guid> g) => g.Key, (IGrouping<Guid, Guid> g) => g.Count());
        List<ProductPriceListDto> list = new List<ProductPriceListDto>();
        foreach (PriceList list2 in lists)
        {
            List<PriceListItem> list3 = list2.Items.Where((PriceListItem i) => i.ProductId == productId).ToList();
            foreach (PriceListItem item in list3)
            {
                // Each explicit item for the product becomes an "item" row. Its unit code is null
                // when the item's unit is not among the product's units.
                list.Add(new ProductPriceListDto(list2.Id, list2.Name, list2.InForceOn(asOf), list2.EffectiveFrom, list2.EffectiveTo, "item", p.Units.FirstOrDefault((ProductUnit u) => u.Id == item.ProductUnitId)?.Code, item.Price, null, customerCounts.GetValueOrDefault(list2.Id)));
            }
            // A brand match on any rule beats a category match, and category is considered only
            // for rules without a brand, compared case-insensitively. Ties go to the higher
            // discount. Example: matching brand 5% and category 10% rules pick the brand rule.
            PriceListRule priceListRule = (from x in list2.Rules
                where (x.BrandId != null && x.BrandId == p.BrandId) || (x.BrandId == null && x.Category != null && string.Equals(x.Category, p.Category, StringComparison.OrdinalIgnoreCase))
                orderby x.BrandId != null descending, x.DiscountPercent descending
                select x).FirstOrDefault();
            // A rule row is added only when some product unit lacks an item price in this list. A
            // product with no units or with every unit priced gets no rule row.
            if (priceListRule != null && p.Units.Any((ProductUnit u) => list3.All((PriceListItem i) => i.ProductUnitId != u.Id)))
            {
                list.Add(new ProductPriceListDto(list2.Id, list2.Name, list2.InForceOn(asOf), list2.EffectiveFrom, list2.EffectiveTo, (priceListRule.BrandId != null) ? "brand" : "category", null, null, priceListRule.DiscountPercent, customerCounts.GetValueOrDefault(list2.Id)));
            }
        }
        // In-force lists come first, then rows are ordered by name and unit code.
        return list.OrderByDescending((ProductPriceListDto r) => r.InForce).ThenBy((ProductPriceListDto r) => r.Name)
            .ThenBy((ProductPriceListDto r) => r.UnitCode)
            .ToList();
    }

    /// <summary>
    /// On is the receipt's business date. CostPerBase is the rounded cost of one base unit.
    /// </summary>
    internal sealed record LastPurchase(DateOnly On, string Supplier, decimal CostPerBase);
}
