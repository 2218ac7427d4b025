/*
 * Holds the item master's read paths and two barcode edits. AddBarcodeAtTillAsync and
 * RemoveBarcodeAsync both change the barcode list, mark the item for review and raise its Version.
 * Each then reindexes search, records an audit entry with before and after snapshots, and queues a
 * product.upserted outbox message. SearchAsync pages products in one of three ways: by title, by
 * text-index rank, or through MatchIdsAsync when a filter is set. It then hands the page of ids to
 * SummariesAsync.
 */
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Scales;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using DomainStore = PriveLio.Domain.Store;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    /// <summary>
    /// Attaches a barcode read at the till to one sellable unit of an active item, or only restamps
    /// the till fields when that unit already has the code. When expectedVersion is given, it must
    /// equal the product's Version, so an edit made after the till found the item is refused.
    /// Returns the unit's code.
    /// </summary>
    internal async Task<string> AddBarcodeAtTillAsync(Actor actor, Guid productId, Guid unitId, string code, int? expectedVersion, string addedBy, CancellationToken ct)
    {
        var product = await _db.Products.Include(p => p.Units).Include(p => p.Barcodes).Include(p => p.Prices).SingleOrDefaultAsync(p => p.Id == productId && p.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", productId);
        if (expectedVersion is { } seen && seen != product.Version)
            throw new ConflictException("concurrency.version_mismatch", "Someone else changed this item after the till found it. Search for it again and add the code.", new Dictionary<string, object?> { ["currentVersion"] = product.Version, ["expectedVersion"] = seen });
        var unit = product.Units.SingleOrDefault(u => u.Id == unitId)
            ?? throw new DomainException("uom.unknown", "That unit does not belong to this item.", new Dictionary<string, object?> { ["unitId"] = "Choose one of the item's units." });
        if (product.Status != ProductStatus.Active)
            throw new DomainException("product.discontinued", product.Title + " is discontinued: a barcode is not added to it at the till. Choose another item, or add a new one.");
        if (!unit.IsSellable)
            throw new DomainException("uom.not_sellable", unit.Name + " of " + product.Title + " is not sold, so a barcode for it would not sell anything. Choose a unit the shop sells.", new Dictionary<string, object?> { ["unitId"] = "Choose a unit the shop sells." });

        // Taken before any change, so the audit entry records the state the till saw.
        object before = Snapshot(product);
        // When this unit already carries the code, the check and the new row are skipped. The till
        // fields below are still rewritten, so a repeat scan restamps the time and the user.
        if (!product.Barcodes.Any(b => b.ProductUnitId == unit.Id && b.Code == code))
        {
            var settings = ProductSettingsService.BarcodesOf(await _db.StoreSettings.AsNoTracking().SingleAsync(ct));
            // Lenient is false, so a refused duplicate throws here instead of being let through.
            await CheckBarcodeAsync(actor, product, code, await _scaleLabels.ActiveAsync(ct), settings, false, ct);
            // The row is added to the loaded collection as well as the DbSet, so the index and
            // outbox snapshot built below include it.
            var label = new ProductBarcode { Id = Ids.New(), TenantId = actor.TenantId, ProductId = product.Id, ProductUnitId = unit.Id, Code = code, Kind = Classify(code) };
            product.Barcodes.Add(label);
            _db.ProductBarcodes.Add(label);
        }

        var now = _clock.UtcNow;
        // All four till fields are written together. TillBarcodeOf needs both the code and the
        // time to report anything.
        product.TillBarcode = code;
        product.TillBarcodeUnit = unit.Code;
        product.TillBarcodeAtUtc = now;
        product.TillBarcodeBy = addedBy;
        product.NeedsReview = true;
        // The Version rises on every add, so a second till still holding the old version gets the
        // mismatch conflict above.
        product.Version++;
        product.UpdatedAtUtc = now;

        var brandName = product.BrandId is { } brandId
            ? await _db.Brands.AsNoTracking().Where(b => b.Id == brandId).Select(b => b.Name).SingleOrDefaultAsync(ct)
            : null;
        await _search.IndexAsync(product, brandName, ct);
        _audit.Record(actor, actor.TenantId, "product.update", "product", product.Id, before, Snapshot(product), null);
        await _outbox.AddAsync(actor, "product.upserted", "product", product.Id, _snapshots.Build(product, brandName, await _snapshots.PricingAsync(actor.TenantId, [product.Id], ct)), ct, product.Version);
        return unit.Code;
    }

    /// <summary>
    /// Removes one barcode from an item - for one a supplier's data carried that the product behind it
    /// does not actually have. The search index and the outbox pick the change up the same way every
    /// other edit does.
    /// </summary>
    public async Task<ProductDetailDto> RemoveBarcodeAsync(Actor actor, Guid id, RemoveBarcodeRequest r, CancellationToken ct)
    {
        actor.Require("catalog.edit");
        var code = (r.Barcode ?? string.Empty).Trim();
        var reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim();
        // An empty code is reported before an over-long reason, and only one field error comes
        // back even when both checks fail.
        if (code.Length == 0 || reason is { Length: > 200 })
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", code.Length == 0
                ? new Dictionary<string, object?> { ["barcode"] = "Say which code to remove." }
                : new Dictionary<string, object?> { ["reason"] = "Keep the reason to 200 characters." });

        // The product is read and changed inside one WriteAsync call. The returned detail is read
        // afterwards, outside it.
        await _uow.WriteAsync(async () =>
        {
            var product = await _db.Products.Include(p => p.Units).Include(p => p.Barcodes)
                .SingleOrDefaultAsync(p => p.Id == id && p.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Product", id);
            // The match is on the code alone, across all units. If two units of the item carried
            // the same code, SingleOrDefault would throw instead of picking one.
            var line = product.Barcodes.SingleOrDefault(b => b.Code == code)
                ?? throw new DomainException("barcode.not_found", "That code is not on this item.", new Dictionary<string, object?> { ["barcode"] = "Only the codes the item has can be removed." });
            // Internal codes do not count toward the minimum. For example, an item with one EAN
            // and one internal code has a count of 1, so removing either of them is refused.
            if (product.Barcodes.Count(b => b.Kind != BarcodeKind.Internal) <= 1)
                throw new DomainException("barcode.last", "An item has to keep at least one barcode.");

            var before = Snapshot(product);
            // The row is removed from both the DbSet and the loaded collection, so the reindex and
            // the after-snapshot no longer see it.
            _db.ProductBarcodes.Remove(line);
            product.Barcodes.Remove(line);
            // A code that was entered at the till and is taken off again should not stay as the till's last
            // entry: it is how the review screen tells which codes were just read off a box, and a code the
            // item no longer has is exactly the wrong sort.
            if (product.TillBarcode == code) { product.TillBarcode = null; product.TillBarcodeUnit = null; product.TillBarcodeAtUtc = null; product.TillBarcodeBy = null; }
            // Any removal flags the item for review again, whether or not the code came from the
            // till.
            product.NeedsReview = true;
            product.Version++;
            product.UpdatedAtUtc = _clock.UtcNow;

            var brandName = product.BrandId is { } brandId
                ? await _db.Brands.AsNoTracking().Where(b => b.Id == brandId).Select(b => b.Name).SingleOrDefaultAsync(ct)
                : null;
            await _search.IndexAsync(product, brandName, ct);
            _audit.Record(actor, actor.TenantId, "product.barcode_removed", "product", product.Id, before, Snapshot(product), reason);
            await _outbox.AddAsync(actor, "product.upserted", "product", product.Id,
                _snapshots.Build(product, brandName, await _snapshots.PricingAsync(actor.TenantId, [product.Id], ct)), ct, product.Version);
            return true;
        }, ct);
        // The response goes through GetAsync, so the cost mask applies to it.
        return await GetAsync(actor, id, ct);
    }

    public static BarcodeKind Classify(string code) => Barcodes.Classify(code);

    /// <summary>
    /// Splits on commas, trims each name, drops empty names and repeats that differ only in case
    /// (the first spelling wins), then rejoins with ", ". For example, " atta, Atta ,,chakki "
    /// gives "atta, chakki", and a string of only commas gives null.
    /// </summary>
    internal static string? SearchNames(string? names)
    {
        if (string.IsNullOrWhiteSpace(names)) return null;
        var distinct = names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return distinct.Count == 0 ? null : string.Join(", ", distinct);
    }

    public async Task<ProductDetailDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Every public read of the detail passes through CostMask before it leaves this service.
        var product = await GetCoreAsync(actor, id, ct);
        return CostMask.Apply(actor, product);
    }

    /// <summary>What the till added for an item, held beneath the catalogue's own entry of it.</summary>
    internal static TillAddedDto? TillAddedOf(Product p) =>
        p.AddedAtTillAtUtc is not { } at ? null
            : new TillAddedDto(at, p.AddedAtTillBy ?? string.Empty, p.NeedsReview, p.ReviewedAtUtc, p.ReviewedBy);

    /// <summary>The barcode last added at the till, or none - every add writes its fields together.</summary>
    internal static TillBarcodeDto? TillBarcodeOf(Product? p) =>
        p is { TillBarcode: { } code, TillBarcodeAtUtc: { } at }
            ? new TillBarcodeDto(code, p.TillBarcodeUnit ?? string.Empty, at, p.TillBarcodeBy ?? string.Empty, p.NeedsReview)
            : null;

    public async Task<Paged<ProductSummaryDto>> SearchAsync(Actor actor, string? q, int page, int pageSize, CancellationToken ct, ProductFilter? filter = null)
    {
        // The page size is held between 1 and 200 and the page is at least 1. A page past the end
        // yields an empty list alongside the real total.
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(page, 1);

        var f = ProductFilters.Validate(filter);
        int total;
        List<Guid> ids;
        if (f.IsEmpty)
        {
            if (string.IsNullOrWhiteSpace(q))
            {
                // With no text and no filter, paging happens in the database, ordered by title and
                // then SKU, so items with equal titles keep a stable order.
                var query = _db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId);
                total = await query.CountAsync(ct);
                ids = await query.OrderBy(p => p.Title).ThenBy(p => p.Sku).Skip((page - 1) * pageSize).Take(pageSize).Select(p => p.Id).ToListAsync(ct);
            }
            else
            {
                // The index is asked for up to 500 ranked ids. The total is the number returned,
                // and paging slices that list in memory, keeping the index's order.
                var hits = await _search.SearchAsync(actor.TenantId, q, 500, ct);
                total = hits.Count;
                ids = hits.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            }
        }
        else
        {
            // With a filter set, MatchIdsAsync returns every matching id in order, and the page is
            // cut from that list.
            var matched = await MatchIdsAsync(actor, f, q, ct);
            total = matched.Count;
            ids = matched.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        }
        // Only the ids on this page are loaded as summaries.
        return new Paged<ProductSummaryDto>(await SummariesAsync(actor, ids, ct), page, pageSize, total);
    }

    public async Task<ProductFilterChoicesDto> FilterChoicesAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");
        var brands = await BrandsAsync(actor, ct);
        var categories = await CategoriesAsync(actor, ct);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Locations are those of the actor's branch. The store's default location sorts first and
        // the rest sort by name. The last argument is a fixed 0.
        var locations = (await _db.Locations.AsNoTracking().Where(l => l.BranchId == actor.BranchId).OrderBy(l => l.Code).ToListAsync(ct))
            .Select(l => new LocationDto(l.Id, l.Code, l.Name, l.Kind == LocationKind.ShopFloor ? "shop_floor" : "warehouse", l.Id == settings.DefaultLocationId, 0))
            .OrderByDescending(l => l.IsDefault).ThenBy(l => l.Name).ToList();
        return new ProductFilterChoicesDto(brands, categories, locations);
    }

    /// <summary>
    /// Categories already in use, with the store preset's own added as suggestions when asked for.
    /// </summary>
    public async Task<IReadOnlyList<string>> CategoriesAsync(Actor actor, CancellationToken ct, bool suggestions = false)
    {
        actor.Require("stock.view");
        // Distinct runs in the database. Sorting happens in memory, case-insensitively.
        var own = (await _db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId && p.Category != null)
            .Select(p => p.Category!).Distinct().ToListAsync(ct))
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        if (!suggestions)
            return own;
        var kind = DomainStore.StorePresets.For(await _db.StoreSettings.AsNoTracking().Select(s => s.Preset).SingleAsync(ct));
        // Preset categories are appended after the shop's own, skipping any already used in
        // another casing. The shop's categories keep their spelling and stay first.
        return own.Concat(kind.Categories.Where(c => !own.Contains(c, StringComparer.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// The barcode list leaves out internal codes. The prices are the retail and wholesale ones
    /// live on the given day, or null when none is live.
    /// </summary>
    private static UnitDto ToUnitDto(Product p, ProductUnit u, DateOnly today) => new(
        u.Id, u.Code, u.Name, u.FactorToBase, u.IsBase, u.IsSellable, u.IsPurchasable,
        Current(p, u.Id, PriceTier.Retail, today), Current(p, u.Id, PriceTier.Wholesale, today), p.Barcodes.Where(b => b.ProductUnitId == u.Id && b.Kind != BarcodeKind.Internal).Select(b => b.Code).ToList());

    /// <summary>
    /// The price live today for a unit and tier. Several can be live at once; the one that started
    /// latest wins, and among those the latest-stamped one.
    /// </summary>
    private static decimal? Current(Product p, Guid unitId, PriceTier tier, DateOnly today) =>
        p.Prices.Where(x => x.ProductUnitId == unitId && x.Tier == tier && x.EffectiveFrom <= today && (x.EffectiveTo is null || x.EffectiveTo >= today))
            .OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.CreatedAtUtc).Select(x => (decimal?)x.Price).FirstOrDefault();

    /// <summary>
    /// The audit before and after values hold these fields and the unit shapes only. Barcodes and
    /// prices are not in the snapshot, so a barcode add or removal shows in the audit through its
    /// action name and reason.
    /// </summary>
    private static object Snapshot(Product p) => new
    {
        p.Title, p.Variant, p.UrduName, p.SearchNames, p.BrandId, p.Status, p.Category, p.AllowFractionalBase, p.TaxRate, p.PctCode, p.ThirdSchedule, p.ReorderLevelQty, p.ScaleItemCode, p.RestockQty, p.TrackExpiry,
        Units = p.Units.Select(u => new { u.Code, u.FactorToBase, u.IsBase, u.IsSellable, u.IsPurchasable }),
    };

    /// <summary>
    /// Whitespace-only input becomes null, so a blank field clears the stored value instead of
    /// saving spaces.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// For example, 1 gives "1 lot", and 0 or 3 give "0 lots" and "3 lots".
    /// </summary>
    internal static string Lots(int n) => n == 1 ? "1 lot" : $"{n} lots";

    // Catalog search heroes (invariant 3). Text search goes through the pluggable adapter
    // (invariant 6); the authoritative rows still load here under RLS (invariant 2 unchanged).
    private async Task<List<Guid>> MatchIdsAsync(Actor actor, PriveLio.Contracts.V1.ProductFilter f, string? q, CancellationToken ct)
    {
        // The filter is applied to the tenant's products first. With text, the index's ranking
        // sets the order and the filter only decides which ids stay.
        var baseQuery = _db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId);
        var filtered = ProductFilters.Apply(baseQuery, f);
        List<(Guid Id, decimal? ReorderLevelQty)> cands;

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Ranked ids are intersected with the filtered query in the database. Walking the
            // ranked list afterwards keeps the index's order, which the database result would not.
            var ranked = (await _search.SearchAsync(actor.TenantId, q, 500, ct)).ToList();
            var allowed = await filtered.Where(p => ranked.Contains(p.Id))
                .Select(p => new { p.Id, p.ReorderLevelQty }).ToListAsync(ct);
            var allowedMap = allowed.ToDictionary(p => p.Id, p => p.ReorderLevelQty);
            cands = ranked.Where(allowedMap.ContainsKey)
                .Select(c => (c, allowedMap[c]))
                .ToList();
        }
        else
        {
            // Without text, the order is title then SKU, the same as the unfiltered listing.
            var ordered = filtered.OrderBy(p => p.Title).ThenBy(p => p.Sku);
            var rows = await ordered.Select(p => new { p.Id, p.ReorderLevelQty }).ToListAsync(ct);
            cands = rows.Select(p => (p.Id, p.ReorderLevelQty)).ToList();
        }

        var stock = ProductFilters.StockChoice(f);
        // Without a stock choice, no balances are read and the candidates come back as they are.
        if (stock is null) return cands.Select(c => c.Id).ToList();

        // For the "in" choice, the balances are requested without an id list. Every other choice
        // passes the candidate ids.
        var sellable = await ProductFilters.SellableAsync(_db, actor.TenantId, f.LocationId,
            stock == "in" ? null : cands.Select(c => c.Id).ToList(), ct);
        // Each candidate is kept or dropped by comparing its sellable balance (null when it has
        // none) with its reorder level. Candidates are filtered in place, so the order above
        // survives.
        return cands.Where(c => ProductFilters.Matches(stock, sellable.GetValueOrDefault(c.Id), c.ReorderLevelQty))
            .Select(c => c.Id).ToList();
    }
}
