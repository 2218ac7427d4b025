/*
 * Reads and writes a store's pricing tables: price lists (per-unit prices plus brand or category
 * discount rules), per-product quantity breaks, and promotions. Each public method checks a
 * permission first, "sale.post" for reads and "pricing.manage" for writes, and limits its queries
 * to the actor's tenant. Writes check their input, then run inside _uow.WriteAsync. There they
 * check references against the database, replace child rows wholesale, record an audit entry and
 * queue snapshot rebuilds for the product ids whose price may have moved. After the write, each
 * save re-reads through the matching read method, so the caller gets the stored view.
 */
using Microsoft.EntityFrameworkCore;

using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;

using ItemLine = PriveLio.Domain.Pricing.PriceListItem;
using RuleLine = PriveLio.Domain.Pricing.PriceListRule;

namespace PriveLio.Application.Catalog;

/// <summary>
/// Manages the tables that change what things cost.
/// </summary>
public sealed class PricingService
{
    private readonly IStoreDb _db;
    /// <summary>
    /// Every write here runs inside a WriteAsync callback, and whatever that callback returns is
    /// what WriteAsync hands back, as with listId in SaveListAsync.
    /// </summary>
    private readonly UnitOfWork _uow;
    private readonly Audit _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Receives the ids of products whose selling price a save may have changed.
    /// </summary>
    private readonly CatalogSnapshots _snapshots;

    public PricingService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, CatalogSnapshots snapshots)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _snapshots = snapshots;
    }

    // ---- Price lists ---------------------------------------------------

    public async Task<IReadOnlyList<PriceListSummaryDto>> ListsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("sale.post");
        // The business date for "today", used for the in-force flags and the comparison prices.
        var today = _clock.BusinessDate(_clock.UtcNow);

        var lists = await _db.PriceLists.AsNoTracking()
            .Where(l => l.TenantId == actor.TenantId).OrderBy(l => l.Name).ToListAsync(ct);
        // Three grouped count queries keyed by list id replace loading every list's children. A
        // list with no items, rules or customers is absent from its dictionary, and
        // GetValueOrDefault turns that into 0.
        var ids = lists.Select(l => l.Id).ToList();

        var items = await _db.PriceListItems.AsNoTracking()
            .Where(i => ids.Contains(i.PriceListId)).GroupBy(i => i.PriceListId)
            .Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        var rules = await _db.PriceListRules.AsNoTracking()
            .Where(i => ids.Contains(i.PriceListId)).GroupBy(i => i.PriceListId)
            .Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Customers without a price list are filtered out first, so the null-forgiving .Value
        // reads below only see set ids.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.PriceListId != null && ids.Contains(c.PriceListId!.Value))
            .GroupBy(c => c.PriceListId!.Value)
            .Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        return lists.Select(l => new PriceListSummaryDto(
            l.Id, l.Name, l.EffectiveFrom, l.EffectiveTo, l.IsActive, l.InForceOn(today),
            items.GetValueOrDefault(l.Id), rules.GetValueOrDefault(l.Id),
            customers.GetValueOrDefault(l.Id), l.Version)).ToList();
    }

    public async Task<PriceListDto> GetListAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("sale.post");
        // The tenant check sits in the same query, so an id belonging to another tenant surfaces
        // as NotFoundException, just like a missing one.
        var list = await _db.PriceLists.AsNoTracking().Include(l => l.Items).Include(l => l.Rules)
                       .SingleOrDefaultAsync(l => l.Id == id && l.TenantId == actor.TenantId, ct)
                   ?? throw new NotFoundException("Price list", id);
        var today = _clock.BusinessDate(_clock.UtcNow);

        // Distinct because one product can appear several times, once per unit priced.
        var productIds = list.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var brandIds = list.Rules.Where(r => r.BrandId.HasValue).Select(r => r.BrandId!.Value).ToList();
        var brands = await _db.Brands.AsNoTracking().Where(p => brandIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.PriceListId == id).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync(ct);

        var items = list.Items.Select(i =>
        {
            // The indexer and Single assume each line's product and unit still exist.
            // SaveListAsync checks both before it stores a line.
            var p = products[i.ProductId];
            var unit = p.Units.Single(u => u.Id == i.ProductUnitId);

            // The last value is the regular retail price for comparison, null when the resolver
            // cannot price the unit.
            return new PriceListItemDto(p.Id, unit.Id, p.Sku, p.Title, p.Variant, unit.Code,
                unit.Name, i.Price, StandardPrice(p, unit, today));
        }).OrderBy(i => i.Title).ThenBy(i => i.Variant).ThenBy(i => i.UnitCode).ToList();

        // BrandName is null for category rules or when the brand is not found, so sorting falls
        // back to the category text.
        var rules = list.Rules.Select(r => new PriceListRuleDto(
            r.BrandId, r.BrandId is { } b ? brands.GetValueOrDefault(b) : null, r.Category,
            r.DiscountPercent)).OrderBy(r => r.BrandName ?? r.Category).ToList();

        return new PriceListDto(
            list.Id, list.Name, list.EffectiveFrom, list.EffectiveTo, list.IsActive, list.InForceOn(today),
            list.Notes, list.Version, items, rules, customers);
    }

    /// <summary>
    /// A null id creates a list. A given id updates that list, but only when ExpectedVersion
    /// matches the stored version.
    /// </summary>
    public async Task<PriceListDto> SaveListAsync(Actor actor, Guid? id, SavePriceListRequest r, CancellationToken ct)
    {
        actor.Require("pricing.manage");

        // A null name is treated like an empty one and fails the check below.
        var name = (r.Name ?? string.Empty).Trim();
        // Field errors are collected first, so a blank name and a bad end date are reported
        // together in one exception.
        var errors = new Dictionary<string, object?>();
        if (name.Length == 0)
        {
            errors["name"] = "Name the list, e.g. Wholesale rates 2026-27.";
        }

        // A null end means open-ended. An end equal to the start passes, because only a strictly
        // earlier end is rejected.
        if (r.EffectiveTo is { } to && to < r.EffectiveFrom)
        {
            errors["effectiveTo"] = "The end date is before the start date.";
        }

        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        var items = r.Items ?? [];
        var rules = r.Rules ?? [];
        // Duplicates are keyed by unit id alone. The same unit twice is rejected even if the two
        // prices agree.
        if (items.GroupBy(i => i.UnitId).Any(g => g.Count() > 1))
        {
            throw new DomainException("price_list.duplicate_item",
                "An item's unit is in the list twice. Keep one price for it.");
        }

        foreach (var i in items)
        {
            // Zero and negative prices are both rejected here.
            if (i.Price <= 0)
            {
                throw new DomainException("price_list.bad_price", "Every price in the list must be above zero.");
            }

            Money.NonNegative(i.Price, "price");
        }

        foreach (var x in rules)
        {
            // `is null` binds before `==`, so this is true when both sides agree. Brand set with
            // category "Shoes" gives false == false and throws, and so does brand null with a
            // blank category. Exactly one of the two must be given.
            if (x.BrandId is null == string.IsNullOrWhiteSpace(x.Category))
            {
                throw new DomainException("price_list.bad_rule", "A rule is for one brand or one category.");
            }

            CheckPercent(x.DiscountPercent);
        }

        // Collects the product ids whose list price was added, changed or removed. Only those get
        // their snapshots rebuilt.
        var touched = new HashSet<Guid>();
        var listId = await _uow.WriteAsync(async () =>
        {
            var unitIds = items.Select(i => i.UnitId).ToList();
            // Names are unique per tenant. `l.Id != id` lets an update keep its own name. On
            // create, every list with that name counts.
            if (await _db.PriceLists.AnyAsync(
                    l => l.TenantId == actor.TenantId && l.Name == name && l.Id != id, ct))
            {
                throw new ConflictException("price_list.name_taken",
                    $"There is already a price list called {name}.");
            }

            // Units are looked up only among this tenant's products, so a unit id from another
            // tenant is reported as unknown.
            var unitsById = await _db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId)
                .SelectMany(p => p.Units).Where(u => unitIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, ct);
            foreach (var i in items)
            {
                // The unit must exist and belong to the product the line names. A real unit paired
                // with the wrong product fails too.
                if (!unitsById.TryGetValue(i.UnitId, out var unit) || unit.ProductId != i.ProductId)
                {
                    throw new DomainException("uom.unknown",
                        "A unit in the list does not belong to its item.");
                }
            }

            var brandIds = rules.Where(x => x.BrandId.HasValue).Select(x => x.BrandId!.Value).ToList();
            // Compared against the distinct count, so two rules naming the same brand pass. With
            // rules for brands [A, A], the query finds 1 and Distinct gives 1.
            if (brandIds.Count > 0 && await _db.Brands.CountAsync(
                    p => brandIds.Contains(p.Id) && p.TenantId == actor.TenantId, ct) != brandIds.Distinct().Count())
            {
                throw new DomainException("price_list.bad_rule", "A rule names a brand this store does not have.");
            }

            object? before = null;
            // The stored (unit, price) pairs before the update, used below to tell new or repriced
            // lines from unchanged ones.
            var beforeItems = new HashSet<(Guid UnitId, decimal Price)>();
            var now = _clock.UtcNow;

            PriceList list;
            if (id is { } existingId)
            {
                list = await _db.PriceLists.Include(l => l.Items).Include(l => l.Rules)
                           .SingleOrDefaultAsync(l => l.Id == existingId && l.TenantId == actor.TenantId, ct)
                       ?? throw new NotFoundException("Price list", existingId);
                if (r.ExpectedVersion != list.Version)
                {
                    throw new ConflictException("concurrency.version_mismatch",
                        "This price list was changed by someone else. Reload and try again.");
                }

                // Snapshot of the old pairs, taken before the collections are cleared.
                beforeItems.UnionWith(list.Items.Select(i => (i.ProductUnitId, i.Price)));
                before = new { list.Name, list.EffectiveFrom, list.EffectiveTo, list.IsActive, items = list.Items.Count, rules = list.Rules.Count };
                // Old lines whose exact (unit, price) pair is not in the request mark their
                // product as touched. This covers both removed and repriced units: old (U1, 10)
                // against new (U1, 12) touches U1's product.
                touched.UnionWith(list.Items.Where(i => !items.Any(x => x.UnitId == i.ProductUnitId && x.Price == i.Price))
                    .Select(i => i.ProductId));
                // Bumping Version makes any other editor holding the old version fail the check
                // above.
                list.Version++;
                // Items and rules are replaced wholesale. Lines that did not change are still
                // recreated with new ids.
                list.Items.Clear();
                list.Rules.Clear();
            }
            else
            {
                // CreatedAtUtc is set only here, so updates keep the original creation time.
                list = new PriceList { Id = Ids.New(), TenantId = actor.TenantId, CreatedAtUtc = now };
                _db.PriceLists.Add(list);
            }

            list.Name = name;
            list.EffectiveFrom = r.EffectiveFrom;
            list.EffectiveTo = r.EffectiveTo;
            list.IsActive = r.IsActive;
            // Blank notes are stored as null rather than as whitespace.
            list.Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim();
            list.UpdatedAtUtc = now;
            list.Items.AddRange(items.Select(i => new ItemLine
            {
                Id = Ids.New(), PriceListId = list.Id, ProductId = i.ProductId,
                ProductUnitId = i.UnitId, Price = i.Price,
            }));
            list.Rules.AddRange(rules.Select(x => new RuleLine
            {
                Id = Ids.New(), PriceListId = list.Id, BrandId = x.BrandId,
                Category = x.BrandId is null ? x.Category!.Trim() : null,
                DiscountPercent = x.DiscountPercent,
            }));

            // A null before marks a create. The audit gets counts of items and rules rather than
            // the lines themselves.
            _audit.Record(actor, actor.TenantId, before is null ? "price_list.create" : "price_list.update",
                "price_list", list.Id, before,
                new { list.Name, list.EffectiveFrom, list.EffectiveTo, list.IsActive, items = items.Count, rules = rules.Count });
            // On create, every line's product is touched. On update, only pairs that were not
            // there before are touched, so an unchanged (U1, 10) adds nothing while a new (U1, 12)
            // does.
            touched.UnionWith(items.Where(i => before is null || !beforeItems.Contains((i.UnitId, i.Price)))
                .Select(i => i.ProductId));

            // Queued inside the callback, before WriteAsync returns.
            await _snapshots.QueueAsync(actor, touched, ct);
            return list.Id;
        }, ct);

        // The result is re-read through GetListAsync, which also re-checks the read permission.
        return await GetListAsync(actor, listId, ct);
    }

    // ---- Quantity breaks ----------------------------------------------

    public async Task<IReadOnlyList<QuantityBreakDto>> BreaksAsync(Actor actor, Guid? productId, CancellationToken ct)
    {
        // With a null productId, the breaks of every product in the tenant are returned.
        actor.Require("sale.post");
        var today = _clock.BusinessDate(_clock.UtcNow);

        var breaks = await _db.QuantityBreaks.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && (productId == null || b.ProductId == productId))
            .ToListAsync(ct);
        var ids = breaks.Select(b => b.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        return breaks.Select(b =>
        {
            // Assumes each break's product and unit exist. SaveBreaksAsync checks the unit against
            // the product before storing.
            var p = products[b.ProductId];
            var unit = p.Units.Single(u => u.Id == b.ProductUnitId);

            return new QuantityBreakDto(b.Id, p.Id, unit.Id, p.Sku, p.Title, p.Variant, unit.Code, unit.Name,
                b.MinQty, b.Price, StandardPrice(p, unit, today), b.EffectiveFrom, b.EffectiveTo,
                b.InForceOn(today));
        }).OrderBy(b => b.Title).ThenBy(b => b.Variant).ThenBy(b => b.UnitCode).ThenBy(b => b.MinQty).ToList();
    }

    /// <summary>
    /// Replaces one item's quantity breaks.
    /// </summary>
    public async Task<IReadOnlyList<QuantityBreakDto>> SaveBreaksAsync(
        Actor actor, Guid productId, SaveQuantityBreaksRequest r, CancellationToken ct)
    {
        // The request replaces all of the product's breaks. A null or empty list removes them all.
        actor.Require("pricing.manage");

        var breaks = r.Breaks ?? [];
        var today = _clock.BusinessDate(_clock.UtcNow);

        await _uow.WriteAsync(async () =>
        {
            // The product is only read, to check the tenant and its units, hence AsNoTracking.
            var product = await _db.Products.AsNoTracking().Include(p => p.Units)
                              .SingleOrDefaultAsync(p => p.Id == productId && p.TenantId == actor.TenantId, ct)
                          ?? throw new NotFoundException("Product", productId);

            foreach (var b in breaks)
            {
                var unit = product.Units.SingleOrDefault(u => u.Id == b.UnitId)
                           ?? throw new DomainException("uom.unknown",
                               $"That unit does not belong to '{product.DisplayName}'.");

                // A minimum of 1 or less, including 1 itself, is rejected.
                if (b.MinQty <= 1)
                {
                    throw new DomainException("quantity_break.bad_qty",
                        $"A quantity break starts above 1 {unit.Name}.");
                }

                if (b.Price <= 0)
                {
                    throw new DomainException("quantity_break.bad_price", "A quantity break needs a price above zero.");
                }

                // A missing start is taken as today. Without a start, an end date before today is
                // rejected.
                if (b.EffectiveTo is { } end && end < (b.EffectiveFrom ?? today))
                {
                    throw new DomainException("validation.failed", "The end date is before the start date.");
                }
            }

            // Duplicates are keyed by (unit, MinQty), so two different units may start a break at
            // the same quantity.
            if (breaks.GroupBy(b => (b.UnitId, b.MinQty)).Any(g => g.Count() > 1))
            {
                throw new DomainException("quantity_break.duplicate",
                    "Two breaks start at the same quantity of the same unit.");
            }

            // The whole lot is replaced in one go.
            var old = await _db.QuantityBreaks.Where(b => b.ProductId == productId).ToListAsync(ct);
            // Old rows are removed and new ones added in the same callback. Every saved break gets
            // a fresh id, so ids from an earlier BreaksAsync call no longer match after a save.
            _db.QuantityBreaks.RemoveRange(old);
            // New breaks with no start date begin on today's business date.
            _db.QuantityBreaks.AddRange(breaks.Select(b => new QuantityBreak
            {
                Id = Ids.New(), TenantId = actor.TenantId, ProductId = productId,
                ProductUnitId = b.UnitId, MinQty = b.MinQty, Price = b.Price,
                EffectiveFrom = b.EffectiveFrom ?? today, EffectiveTo = b.EffectiveTo,
                CreatedAtUtc = _clock.UtcNow,
            }));

            // The audit keeps the full old and new ladders as (unit, MinQty, Price) lists.
            _audit.Record(actor, actor.TenantId, "quantity_break.save", "product", productId,
                old.Select(b => new { unit = b.ProductUnitId, b.MinQty, b.Price }).ToList(),
                breaks.Select(b => new { unit = b.UnitId, b.MinQty, b.Price }).ToList());
            // Only this product's snapshot is queued.
            await _snapshots.QueueAsync(actor, [productId], ct);
            return productId;
        }, ct);

        return await BreaksAsync(actor, productId, ct);
    }

    // ---- Promotions ----------------------------------------------------

    public async Task<IReadOnlyList<PromotionDto>> PromotionsAsync(Actor actor, bool includeFinished, CancellationToken ct)
    {
        actor.Require("sale.post");
        var today = _clock.BusinessDate(_clock.UtcNow);

        // All of the tenant's promotions are loaded, and the finished filter is applied in memory.
        var all = await _db.Promotions.AsNoTracking().Include(p => p.Products)
            .Where(p => p.TenantId == actor.TenantId).ToListAsync(ct);
        if (!includeFinished)
        {
            // Keeps active promotions ending today or later. Scheduled ones that have not started
            // yet stay in the list.
            all = all.Where(p => p.IsActive && p.EndsOn >= today).ToList();
        }

        var brandIds = all.Where(p => p.BrandId.HasValue).Select(p => p.BrandId!.Value).Distinct().ToList();
        var brands = await _db.Brands.AsNoTracking().Where(p => brandIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var productIds = all.SelectMany(p => p.Products).Select(p => p.ProductId).Distinct().ToList();
        var titles = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Title, p.Variant })
            .ToDictionaryAsync(p => p.Id, p => p.Variant == null ? p.Title : p.Title + " (" + p.Variant + ")", ct);

        // Descending on RunsOn puts running promotions first, then the latest start first.
        return all.OrderByDescending(p => p.RunsOn(today)).ThenByDescending(p => p.StartsOn).Select(p => new PromotionDto(
            p.Id, p.Name,
            p.Scope.ToString().ToLowerInvariant(), p.BrandId, p.BrandId is { } b ? brands.GetValueOrDefault(b) : null,
            p.Category, p.Products.Select(x => x.ProductId).ToList(),
            p.Products.Select(x => titles.GetValueOrDefault(x.ProductId, "?")).OrderBy(t => t).ToList(),
            p.DiscountPercent, p.StartsOn, p.EndsOn, p.AllowBelowCost,
            Status(p, today), p.EndReason, p.Version)).ToList();
    }

    public async Task<PromotionDto> SavePromotionAsync(Actor actor, Guid? id, SavePromotionRequest r, CancellationToken ct)
    {
        actor.Require("pricing.manage");
        // Allowing sales below cost needs an extra permission on top of pricing.manage.
        if (r.AllowBelowCost)
        {
            actor.Require("sale.below_cost");
        }

        var name = (r.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?>
            { ["name"] = "Name the promotion." });
        }

        // A promotion may start and end on the same day. Only an end strictly before the start
        // fails.
        if (r.EndsOn < r.StartsOn)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?>
            { ["endsOn"] = "It ends before it starts." });
        }

        CheckPercent(r.DiscountPercent);

        // Only these exact lowercase strings are accepted. Any other value, null included, is
        // rejected.
        var scope = r.Scope switch
        {
            "everything" => PromotionScope.Everything,
            "brand" => PromotionScope.Brand,
            "category" => PromotionScope.Category,
            "products" => PromotionScope.Products,
            _ => throw new DomainException("promotion.bad_scope",
                "Choose what the promotion covers: everything, a brand, a category or chosen items."),
        };
        // Duplicate ids are dropped so the count comparison further down matches the distinct
        // products found.
        var productIds = (r.ProductIds ?? []).Distinct().ToList();
        // `&&` binds tighter than `||`, so each line pairs a scope with the detail that scope
        // requires.
        if (scope == PromotionScope.Brand && r.BrandId is null
            || scope == PromotionScope.Category && string.IsNullOrWhiteSpace(r.Category)
            || scope == PromotionScope.Products && productIds.Count == 0)
        {
            throw new DomainException("promotion.bad_scope", "Say which brand, category or items the promotion covers.");
        }

        var touched = new HashSet<Guid>();
        var savedId = await _uow.WriteAsync(async () =>
        {
            // The brand is checked only for brand scope. Other scopes ignore BrandId and clear it
            // further down.
            if (scope == PromotionScope.Brand
                && !await _db.Brands.AnyAsync(p => p.Id == r.BrandId && p.TenantId == actor.TenantId, ct))
            {
                throw new NotFoundException("Brand", r.BrandId!.Value);
            }

            // If any id is missing or belongs to another tenant, the count falls short and the
            // save is rejected.
            if (scope == PromotionScope.Products && await _db.Products.CountAsync(
                    p => productIds.Contains(p.Id) && p.TenantId == actor.TenantId, ct) != productIds.Count)
            {
                throw new DomainException("promotion.bad_scope",
                    "An item in the promotion is not in this store's catalogue.");
            }

            object? before = null;
            Promotion p;
            if (id is { } existingId)
            {
                p = await _db.Promotions.Include(p => p.Products)
                        .SingleOrDefaultAsync(p => p.Id == existingId && p.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Promotion", existingId);
                if (r.ExpectedVersion != p.Version)
                {
                    throw new ConflictException("concurrency.version_mismatch",
                        "This promotion was changed by someone else. Reload and try again.");
                }

                // An ended promotion cannot be edited; ending is final.
                if (!p.IsActive)
                {
                    throw new DomainException("promotion.ended", "This promotion was ended. Start a new one instead.");
                }

                before = new { p.Name, p.Scope, p.DiscountPercent, p.StartsOn, p.EndsOn, p.AllowBelowCost };
                // The previous products are touched so that items dropped from the promotion also
                // get rebuilt. For everything, brand and category scopes Products is empty, so no
                // ids are added from it.
                touched.UnionWith(p.Products.Select(x => x.ProductId));
                p.Version++;
                p.Products.Clear();
            }
            else
            {
                // CreatedBy and CreatedAtUtc are set only on create.
                p = new Promotion { Id = Ids.New(), TenantId = actor.TenantId, CreatedAtUtc = _clock.UtcNow, CreatedBy = actor.StaffId };
                _db.Promotions.Add(p);
            }

            p.Name = name;
            p.Scope = scope;
            // Fields that do not belong to the chosen scope are cleared, so switching from brand
            // to category leaves no stale BrandId.
            p.BrandId = scope == PromotionScope.Brand ? r.BrandId : null;
            p.Category = scope == PromotionScope.Category ? r.Category!.Trim() : null;
            p.DiscountPercent = r.DiscountPercent;
            p.StartsOn = r.StartsOn;
            p.EndsOn = r.EndsOn;
            p.AllowBelowCost = r.AllowBelowCost;
            if (scope == PromotionScope.Products)
            {
                p.Products.AddRange(productIds.Select(x => new PromotionProduct { PromotionId = p.Id, ProductId = x }));
            }

            _audit.Record(actor, actor.TenantId, before is null ? "promotion.create" : "promotion.update",
                "promotion", p.Id, before,
                new { p.Name, p.Scope, p.DiscountPercent, p.StartsOn, p.EndsOn, p.AllowBelowCost, products = productIds.Count });
            // The current product set is added, so touched holds the union of the old and new
            // products.
            touched.UnionWith(p.Products.Select(x => x.ProductId));
            await _snapshots.QueueAsync(actor, touched, ct);
            return p.Id;
        }, ct);

        // includeFinished is true, so the saved promotion is found even if it is scheduled or past
        // its end date.
        return (await PromotionsAsync(actor, true, ct)).Single(p => p.Id == savedId);
    }

    public async Task<PromotionDto> EndPromotionAsync(Actor actor, Guid id, EndPromotionRequest r, CancellationToken ct)
    {
        actor.Require("pricing.manage");
        // A reason is required. It is stored trimmed as EndReason and sent to the audit.
        if (string.IsNullOrWhiteSpace(r.Reason))
        {
            throw new DomainException("promotion.reason_required", "Say why the promotion is ending early.");
        }

        await _uow.WriteAsync(async () =>
        {
            var p = await _db.Promotions.Include(p => p.Products)
                        .SingleOrDefaultAsync(p => p.Id == id && p.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Promotion", id);
            // A second end is rejected rather than overwriting the first reason.
            if (!p.IsActive)
            {
                throw new DomainException("promotion.ended", "This promotion has already ended.");
            }

            // Ending clears IsActive without touching EndsOn. Status then reports "ended" whatever
            // the dates are.
            p.IsActive = false;
            p.EndReason = r.Reason.Trim();
            p.Version++;
            _audit.Record(actor, actor.TenantId, "promotion.end", "promotion", p.Id, null, new { p.Name }, p.EndReason);
            // Only products listed on the promotion are queued. That list is empty for the
            // non-item scopes.
            await _snapshots.QueueAsync(actor, p.Products.Select(x => x.ProductId).ToList(), ct);
            return id;
        }, ct);

        // includeFinished must be true here, because the promotion is now inactive and would
        // otherwise be filtered out.
        return (await PromotionsAsync(actor, true, ct)).Single(p => p.Id == id);
    }

    // ---- Helpers -------------------------------------------------------

    /// <summary>The regular price an item is sold at, for comparison.</summary>
    private static decimal? StandardPrice(Product p, ProductUnit unit, DateOnly today)
    {
        // Uses the retail tier with promotions turned off. When the resolver refuses with a
        // DomainException, the comparison price is shown as null instead of failing the whole
        // read.
        try
        {
            // Through the resolver, so a sale and this comparison cannot
            // disagree about what the regular price is.
            return PriceResolver.Resolve(new PriceRequest(
                unit, p.BaseUnit, today, PriceTier.Retail, p.Prices, []) { PromotionsAllowed = false }).UnitPrice;
        }
        catch (DomainException)
        {
            return null;
        }
    }

    /// <summary>
    /// IsActive is checked before the dates, so an ended promotion always reads "ended". Both
    /// StartsOn and EndsOn count as running days: on EndsOn itself it is "running", and the next
    /// day "finished".
    /// </summary>
    private static string Status(Promotion p, DateOnly today) =>
        !p.IsActive ? "ended" : today < p.StartsOn ? "scheduled" : today > p.EndsOn ? "finished" : "running";

    /// <summary>A discount is between 0% and 100%, to two places.</summary>
    private static void CheckPercent(decimal percent)
    {
        // Both bounds are exclusive, so 0 and 100 are rejected while 0.01 and 99.99 pass.
        if (percent <= 0m || percent >= 100m)
        {
            throw new DomainException("pricing.bad_percent", "A discount is more than 0% and less than 100%.");
        }

        // Rounding to two places must leave the value unchanged. 12.5 passes, while 12.345 rounds
        // to 12.34, differs, and is rejected.
        if (decimal.Round(percent, 2) != percent)
        {
            throw new DomainException("pricing.bad_percent", "A discount has at most two decimal places.");
        }
    }
}
