using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Application.Scales;
using PriveLio.Domain.Scales;
using PriveLio.Application.Settings;
using PriveLio.Application.Posting;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Numbering _numbering;
    private readonly IProductSearch _search;
    private readonly Outbox _outbox;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly CatalogSnapshots _snapshots;
    private readonly ScaleLabelService _scaleLabels;

    public CatalogService(IStoreDb db, UnitOfWork uow, Numbering numbering, IProductSearch search,
        Outbox outbox, Audit audit, IClock clock, CatalogSnapshots snapshots, ScaleLabelService scaleLabels)
    {
        _db = db;
        _uow = uow;
        _numbering = numbering;
        _search = search;
        _outbox = outbox;
        _audit = audit;
        _clock = clock;
        _snapshots = snapshots;
        _scaleLabels = scaleLabels;
    }

    public Task<ProductDetailDto> CreateAsync(Actor actor, ProductUpsertRequest r, CancellationToken ct)
        => CreateAsync(actor, r, Ids.New(), ct);

    // Two callers share this path. Staff create from the admin console; a till adds an item it didn't
    // carry at the shelf, with nothing but a name and a scanned barcode. The second runs on the till's
    // own token, so the catalog.edit check is skipped (the till holds no such role) and the row notes
    // who added it and when, flagged for review. The product's
    // <i>id</i> is then the till's to choose (<paramref name="productId"/>): the sale line it rings up
    // names the product before the server has seen either, so one sale that rings the new item twice
    // must land on one product, not two. Everything else — the SKU, the barcodes, the defaults, the
    // reorder levels — is the same derivation the console runs.
    internal async Task<ProductDetailDto> CreateAsync(Actor actor, ProductUpsertRequest r, Guid productId,
        CancellationToken ct, bool lenientBarcodes = false, string? addedAtTillBy = null)
    {
        var tillBoot = addedAtTillBy is not null;
        if (!tillBoot) actor.Require("catalog.edit");
        var id = await _uow.WriteAsync(async () =>
        {
            var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            var now = _clock.UtcNow;
            var p = new Product { Id = productId, TenantId = actor.TenantId, CreatedAtUtc = now, UpdatedAtUtc = now };
            // Who put this row here, and when; a manager reviews such rows later.
            if (tillBoot) { p.AddedAtTillAtUtc = now; p.AddedAtTillBy = addedAtTillBy; p.NeedsReview = true; }

            // Settings is read once; the SKU, the defaults and the reorder levels below all use the same read.
            var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var barcodeRules = ProductSettingsService.BarcodesOf(settings);
            var itemDefaults = ProductSettingsService.ItemDefaultsOf(settings);
            string? ownEan = null;
            if (r.Kind == ProductKindDto.NonStock)
            {
                p.Sku = await _numbering.NextAsync(actor.TenantId, actor.BranchId, null, "sku.NS", $"NS-{branch.Code}-", ct);
            }
            else
            {
                // The store's own EAN, where it issues one, comes with the SKU.
                var sku = await _numbering.NextSkuAsync(actor.TenantId, branch, barcodeRules, true, ct);
                p.Sku = sku.Sku;
                ownEan = sku.OwnEan;
            }
            p.TaxRate = itemDefaults.TaxRate;
            // A reorder level or quantity the request didn't carry takes the store's default.
            if (!r.ReorderLevel.HasValue) p.ReorderLevelQty = itemDefaults.ReorderFor(r.Kind == ProductKindDto.NonStock, r.AllowFractionalBase);
            if (!r.ReorderQuantity.HasValue) p.RestockQty = itemDefaults.ReorderQuantityFor(r.Kind == ProductKindDto.NonStock, r.AllowFractionalBase);
            var brandName = await ApplyAsync(actor, p, r, isNew: true, ct, barcodeRules, ownEan, lenientBarcodes);

            _db.Products.Add(p);
            await _search.IndexAsync(p, brandName, ct);
            _audit.Record(actor, actor.TenantId, "product.create", "product", p.Id, null, Snapshot(p));
            await _outbox.AddAsync(actor, "product.upserted", "product", p.Id,
                _snapshots.Build(p, brandName, await _snapshots.PricingAsync(actor.TenantId, [p.Id], ct)), ct,
                aggregateVersion: p.Version);
            return p.Id;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Queues a snapshot of every current product again, in creation order, so the hub can re-import the
    /// whole catalogue without anyone re-keying a product. Each snapshot is built from the store's
    /// <i>current</i> prices, brand name and barcode set, exactly as a saved edit would record it.
    /// </summary>
    public async Task<int> QueueCatalogSnapshotAsync(Actor actor, CancellationToken ct)
    {
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.Units).Include(p => p.Prices).Include(p => p.Barcodes)
            .Where(p => p.TenantId == actor.TenantId)
            .ToListAsync(ct);
        var brands = await _db.Brands.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var pricing = await _snapshots.PricingAsync(actor.TenantId, null, ct);
        foreach (var product in products.OrderBy(p => p.CreatedAtUtc))
            await _outbox.AddAsync(actor, "product.upserted", "product", product.Id,
                _snapshots.Build(product, product.BrandId is { } brand ? brands.GetValueOrDefault(brand) : null, pricing),
                ct, aggregateVersion: product.Version);
        return products.Count;
    }

    public async Task<ProductDetailDto> UpdateAsync(Actor actor, Guid id, ProductUpsertRequest r, CancellationToken ct)
    {
        actor.Require("catalog.edit");
        await _uow.WriteAsync(async () =>
        {
            var p = await _db.Products
                .Include(p => p.Units).Include(p => p.Barcodes).Include(p => p.Prices)
                .SingleOrDefaultAsync(p => p.Id == id && p.TenantId == actor.TenantId, ct) ?? throw new NotFoundException("Product", id);
            if (r.ExpectedVersion != p.Version)
                throw new ConflictException("concurrency.version_mismatch",
                    "Someone else changed this product after you opened it. Reload and apply your change again.",
                    new Dictionary<string, object> { ["currentVersion"] = p.Version, ["expectedVersion"] = r.ExpectedVersion! });

            var before = Snapshot(p);
            // Whether the product was on the lot model before this edit; compared below once the edit
            // itself has been applied.
            var lotsBefore = p.TrackExpiry && p.Kind == ProductKind.Goods;

            var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var brandName = await ApplyAsync(actor, p, r, isNew: false, ct, ProductSettingsService.BarcodesOf(settings));
            p.Version++;
            p.UpdatedAtUtc = _clock.UtcNow;
            // One edit both fixes the row and clears the review flag, so the same person is not asked to
            // confirm twice. Only when there <i>was</i> a flag — on ordinary work it stays off and nothing
            // about the row changes.
            var reviewed = r.MarkReviewed == true && p.NeedsReview;
            if (reviewed) MarkReviewed(p, actor);
            await _search.IndexAsync(p, brandName, ct);
            _audit.Record(actor, actor.TenantId, "product.update", "product", p.Id, before, Snapshot(p));

            // An edit that crosses onto the lot model builds lots from the product's stock; one that
            // crosses off it clears them.
            var lotsAfter = p.TrackExpiry && p.Kind == ProductKind.Goods;
            if (lotsAfter != lotsBefore)
            {
                settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
                var today = _clock.BusinessDate(_clock.UtcNow);
                if (lotsAfter)
                {
                    await _db.SaveChangesAsync(ct);
                    var adopted = await StockLots.BuildFromStockAsync(_db, actor.TenantId, actor.BranchId,
                        settings.DefaultLocationId, p.Id, today, _clock.UtcNow, "expiry_tracking_on", ct);
                    _audit.Record(actor, actor.TenantId, "product.track_expiry", "product", p.Id,
                        new { TrackExpiry = false }, new { TrackExpiry = true, p.Sku, p.Title, LotsAdopted = adopted });
                }
                else
                {
                    var removed = await ClearExpiryAsync(p, today, settings, actor, r, ct);
                    await StockLots.ClearAsync(_db, actor.TenantId, p.Id, today, _clock.UtcNow, ct);
                    _audit.Record(actor, actor.TenantId, "product.track_expiry", "product", p.Id,
                        new { TrackExpiry = true }, new { TrackExpiry = false, p.Sku, p.Title, LotsRemoved = removed },
                        reason: string.IsNullOrWhiteSpace(r.ExpiryOffReason) ? null : r.ExpiryOffReason.Trim());
                }
            }
            if (reviewed) _audit.Record(actor, actor.TenantId, "product.reviewed", "product", p.Id,
                new { NeedsReview = true }, new { NeedsReview = false, p.Sku, p.Title, p.AddedAtTillBy });
            await _outbox.AddAsync(actor, "product.upserted", "product", p.Id,
                _snapshots.Build(p, brandName, await _snapshots.PricingAsync(actor.TenantId, [p.Id], ct)), ct,
                aggregateVersion: p.Version);
            return p.Id;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    public async Task<ProductDetailDto> MarkReviewedAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("catalog.edit");
        await _uow.WriteAsync(async () =>
        {
            var p = await _db.Products.SingleOrDefaultAsync(p => p.Id == id && p.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Product", id);
            if (!p.NeedsReview) return false; // nothing to clear — no write, no audit row
            MarkReviewed(p, actor);
            _audit.Record(actor, actor.TenantId, "product.reviewed", "product", p.Id,
                new { NeedsReview = true }, new { NeedsReview = false, p.Sku, p.Title, p.AddedAtTillBy });
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>Clears the review mark and notes who cleared it and when. Nothing the row <i>is</i>
    /// moves — the name, the price, the unit definitions, the stock all stand — so there is nothing
    /// to queue.</summary>
    private void MarkReviewed(Product product, Actor actor)
    {
        product.NeedsReview = false;
        product.ReviewedAtUtc = _clock.UtcNow;
        product.ReviewedBy = actor.StaffName;
    }
}
