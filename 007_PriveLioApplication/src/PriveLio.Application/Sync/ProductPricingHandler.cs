/*
 * Checks a cloud pricing change for one product against this store's data, then either applies it
 * or records a conflict. HandleAsync rejects products outside the caller's tenant, writes a
 * readable summary, and asks ChangedSinceAsync whether any local part differs from what the cloud
 * last saw. If nothing differs, ApplyAsync saves the breaks, the price lists and the promotions
 * through PricingService, in that order. If something differs, nothing is saved, and LocalAsync
 * stores a JSON snapshot of the local state beside the change. ApplyOverAsync runs ApplyAsync
 * without the comparison.
 */
using System.Text.Json;
using PriveLio.Application.Catalog;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>Prices and promotions the cloud changed.</summary>
public sealed class ProductPricingHandler : IInboundChangeHandler
{
    /// <summary>
    /// The kind string this handler answers to; Kind returns it.
    /// </summary>
    public const string ChangeKind = "product.pricing";

    private readonly IStoreDb _db;
    private readonly PricingService _pricing;

    public ProductPricingHandler(IStoreDb db, PricingService pricing)
    {
        _db = db;
        _pricing = pricing;
    }

    public string Kind { get => ChangeKind; }

    /// <summary>
    /// Permission name this handler reports for resolving its changes.
    /// </summary>
    public string ResolvePermission { get => "pricing.manage"; }

    public async System.Threading.Tasks.Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        ProductPricingPayload p = CatalogChanges.Read<ProductPricingPayload>(change);
        // The fallback subject is set before the lookup, so even a rejected change has a subject.
        change.Subject = p.Subject ?? "An item";
        // Both the id and the caller's tenant must match, so a product from another tenant counts
        // as missing and is rejected.
        Product? product =
            await _db.Products.AsNoTracking()
                .Include(x => x.Units)
                .SingleOrDefaultAsync(
                    x => x.Id == p.ProductId && x.TenantId == cloud.TenantId, ct);
        if (product == null)
        {
            change.Status = InboundChangeStatus.Rejected;
            change.Detail = "This item is not in this store's catalogue.";
            return;
        }

        // Unit id to unit code and list id to list name maps are used only for the readable
        // summary, and ChangedSinceAsync uses the list names for its messages.
        Dictionary<Guid, string> codes =
            product.Units.ToDictionary(u => u.Id, u => u.Code);
        Dictionary<Guid, string> lists =
            await _db.PriceLists.AsNoTracking()
                .Where(l => l.TenantId == cloud.TenantId)
                .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        change.Summary = Describe(p, codes, lists);

        // An empty result means every part the payload touches still matches the cloud's base.
        List<string> handled =
            await ChangedSinceAsync(cloud, p, lists, ct);
        if (handled.Count > 0)
        {
            change.Status = InboundChangeStatus.Conflict;
            change.Detail =
                $"Changed on this PC after the cloud saw it: {string.Join("; ", handled)}."
                    + " Nothing was applied. Choose which to keep.";
            // The local snapshot is saved so whoever resolves the conflict can compare the two
            // sides.
            change.LocalSnapshotJson = await LocalAsync(cloud, p.ProductId, ct);
            return;
        }

        await ApplyAsync(cloud, p, ct);
        change.Status = InboundChangeStatus.Applied;
    }

    public async System.Threading.Tasks.Task ApplyOverAsync(InboundChange change, Actor actor, CancellationToken ct)
    {
        // This skips ChangedSinceAsync and does not set Status, so local edits are overwritten and
        // the caller must record the outcome.
        await ApplyAsync(actor, CatalogChanges.Read<ProductPricingPayload>(change), ct);
    }

    /// <summary>What was changed on this PC since the cloud saw it, one line per part.</summary>
    private async Task<List<string>> ChangedSinceAsync(
        Actor actor,
        ProductPricingPayload p,
        IReadOnlyDictionary<Guid, string> lists,
        CancellationToken ct)
    {
        var handled = new List<string>();
        BreaksPayload? section = p.Breaks;
        if (section != null)
        {
            // Breaks are compared as whole sets. Each break becomes a Key string, and both sides
            // are sorted ordinally, so row order does not matter. Any added, removed or edited
            // break makes the sequences unequal.
            IReadOnlyList<QuantityBreak> now =
                await _db.QuantityBreaks
                    .AsNoTracking()
                    .Where(b => b.ProductId == p.ProductId)
                    .ToListAsync(ct);
            IEnumerable<string> These =
                now.Select(b => Key(b.ProductUnitId, b.MinQty, b.Price, b.EffectiveFrom, b.EffectiveTo)).Order(StringComparer.Ordinal);
            IEnumerable<string> Theirs =
                (section.Base ?? Array.Empty<BreakPayload>())
                    .Select(b => Key(b.UnitId, b.MinQty, b.Price, b.From, b.To)).Order(StringComparer.Ordinal);
            if (!These.SequenceEqual(Theirs))
                handled.Add("the quantity breaks");
        }

        foreach (ListPricePayload entry in p.PriceLists ?? Array.Empty<ListPricePayload>())
        {
            // A list missing from this tenant throws instead of being reported as a conflict.
            if (!lists.TryGetValue(entry.ListId, out string? listName))
                throw new DomainException(
                    "cloud_change.unknown_list",
                    "The change names a price list this store does not have.");
            // mine is null when the unit has no row in the list. A null Base then matches, since
            // the cloud also saw no price there.
            decimal? mine =
                await _db.PriceListItems.AsNoTracking()
                    .Where(i => i.PriceListId == entry.ListId && i.ProductUnitId == entry.UnitId)
                    .Select(i => (decimal?)i.Price)
                    .SingleOrDefaultAsync(ct);
            if (mine != entry.Base)
                handled.Add($"its price in {listName}");
        }

        // Creates are not checked, because there is no local promotion yet to compare against.
        foreach (PromotionPayload promo in
            (p.Promotions ?? Array.Empty<PromotionPayload>())
                .Where(x => x.Op is "update" or "end"))
        {
            // Promotions are compared by Version, not by field. Any local save that raised the
            // version counts as a change, even if the values came back the same.
            var yours =
                await _db.Promotions.AsNoTracking()
                    .Where(x => x.Id == promo.PromotionId && x.TenantId == actor.TenantId)
                    .Select(x => new { x.Name, x.Version }).SingleOrDefaultAsync(ct) ?? throw new DomainException("cloud_change.unknown_promotion", "The change names a promotion this store does not have.");
            if (yours.Version != promo.BaseVersion)
                handled.Add($"the promotion {yours.Name}");
        }
        return handled;
    }

    private async System.Threading.Tasks.Task ApplyAsync(Actor actor, ProductPricingPayload p, CancellationToken ct)
    {
        // The breaks first: the whole set for the item, or nothing.
        BreaksPayload? section = p.Breaks;
        if (section != null)
            await _pricing.SaveBreaksAsync(
                actor,
                p.ProductId,
                new SaveQuantityBreaksRequest(
                    (section.Set ?? Array.Empty<BreakPayload>())
                        .Select(b => new QuantityBreakInput(b.UnitId, b.MinQty, b.Price, b.From, b.To))
                        .ToList()),
                ct);

        // One list at a time, from the list as it is now.
        foreach (IGrouping<Guid,ListPricePayload> group in
            (p.PriceLists ?? Array.Empty<ListPricePayload>()).GroupBy(e => e.ListId))
        {
            // The list is reloaded here, so items and rules for other products are written back as
            // they are now, and only this product's units change.
            PriceListDto list =
                await _pricing.GetListAsync(actor, group.Key, ct);
            var prices =
                list.Items.Select(i => new PriceListItemInput(i.ProductId, i.UnitId, i.Price))
                    .ToList();
            foreach (ListPricePayload entry in group)
            {
                // Each payload entry first drops the unit's current price. An entry with no Price
                // leaves the unit out of the list, and a later entry for the same unit replaces an
                // earlier one.
                prices.RemoveAll(i => i.UnitId == entry.UnitId);
                if (entry.Price is decimal price)
                    prices.Add(new PriceListItemInput(p.ProductId, entry.UnitId, price));
            }

            // Rules and the list's own fields are copied unchanged. The version read above is sent
            // back with the save.
            var rules =
                list.Rules.Select(r => new PriceListRuleInput(r.BrandId, r.Category, r.DiscountPercent))
                    .ToList();
            await _pricing.SaveListAsync(
                actor,
                list.Id,
                new SavePriceListRequest(
                    list.Name,
                    list.EffectiveFrom,
                    list.EffectiveTo,
                    list.IsActive,
                    list.Notes,
                    prices,
                    rules,
                    list.Version),
                ct);
        }
        foreach (PromotionPayload promo in p.Promotions ?? Array.Empty<PromotionPayload>())
            switch (promo.Op)
            {
                case "create":
                    // A null id saves a new promotion scoped to "products" for this product alone.
                    // A missing percent becomes 0 and missing dates become default(DateOnly).
                    await _pricing.SavePromotionAsync(
                        actor,
                        null,
                        new SavePromotionRequest(
                            promo.Name ?? string.Empty,
                            "products",
                            null,
                            null,
                            new[] { p.ProductId },
                            promo.Percent ?? 0m,
                            promo.StartsOn ?? default,
                            promo.EndsOn ?? default,
                            false,
                            null),
                        ct);
                    break;

                case "update":
                    // Finished promotions are included, so an ended promotion can still be found
                    // and updated.
                    PriveLio.Contracts.V1.PromotionDto? current =
                        (await _pricing.PromotionsAsync(actor, includeFinished: true, ct)).SingleOrDefault(x => x.Id == promo.PromotionId) ?? throw new DomainException("cloud_change.unknown_promotion", "The change names a promotion this store does not have.");
                    // Fields the payload leaves null keep their current values. The current
                    // version goes with the save.
                    await _pricing.SavePromotionAsync(
                        actor,
                        current.Id,
                        new SavePromotionRequest(
                            promo.Name ?? current.Name,
                            current.Scope,
                            current.BrandId,
                            current.Category,
                            current.ProductIds,
                            promo.Percent ?? current.DiscountPercent,
                            promo.StartsOn ?? current.StartsOn,
                            promo.EndsOn ?? current.EndsOn,
                            current.AllowBelowCost,
                            current.Version),
                        ct);
                    break;

                case "end":
                    PriveLio.Contracts.V1.PromotionDto? seen =
                        (await _pricing.PromotionsAsync(actor, includeFinished: true, ct)).SingleOrDefault(x => x.Id == promo.PromotionId);
                    // Ending is skipped when the promotion is gone or its status is already
                    // "ended", so replaying the change adds nothing.
                    if (seen != null && seen.Status != "ended")
                        await _pricing.EndPromotionAsync(
                            actor,
                            seen.Id,
                            new EndPromotionRequest(promo.Reason ?? string.Empty),
                            ct);
                    break;

                default:
                    // An unknown op is only caught here, after the breaks and lists above have
                    // been sent to the pricing service.
                    throw new DomainException(
                        "cloud_change.unreadable",
                        $"The change asks for '{promo.Op}' on a promotion, which this store does not know.");
            }
    }

    /// <summary>The prices and promotions as they are on this PC for one item, as JSON.</summary>
    private async System.Threading.Tasks.Task<string> LocalAsync(
        Actor actor,
        Guid productId,
        CancellationToken ct)
    {
        // Price list items are read for this product across every list. Promotions are read
        // without finished ones and then filtered to those naming this product.
        IReadOnlyList<QuantityBreakDto> breaks =
            await _pricing.BreaksAsync(actor, productId, ct);
        var entries =
            await _db.PriceListItems.AsNoTracking()
                .Where(i => i.ProductId == productId)
                .Select(
                    i => new { i.PriceListId, i.ProductUnitId, i.Price })
                .ToListAsync(ct);
        IReadOnlyList<PriveLio.Contracts.V1.PromotionDto> promotions =
            (await _pricing.PromotionsAsync(actor, false, ct))
                .Where(x => x.ProductIds.Contains(productId)).ToList();
        // The anonymous property names become the JSON names under ApiJson.Options.
        var snapshot =
            new
            {
                Breaks = from b in breaks
                         select
                            new
                            {
                                b.UnitCode,
                                b.MinQty,
                                b.Price,
                                b.EffectiveFrom,
                                b.EffectiveTo
                            },
                Prices = from e in entries
                         select
                            new
                            {
                                e.PriceListId,
                                e.ProductUnitId,
                                e.Price
                            },
                promotions = from x in promotions
                             select
                                new
                                {
                                    x.Name,
                                    x.DiscountPercent,
                                    x.StartsOn,
                                    x.EndsOn,
                                    x.Version
                                }
            };
        // The JSON goes into LocalSnapshotJson on a conflict.
        return JsonSerializer.Serialize(snapshot, ApiJson.Options);
    }

    /// <summary>
    /// Formats with the invariant culture, so the keys compare the same on any PC's locale. minQty
    /// keeps up to three decimals, price is rounded to two, and a null date prints as nothing.
    /// Example: unit U, minQty 12.5, price 3.456 and no dates give "U|12.5|3.46||". Two prices that
    /// differ only past the second decimal compare as equal.
    /// </summary>
    private static string Key(Guid unit, decimal minQty, decimal price, DateOnly? from, DateOnly? to) =>
        FormattableString.Invariant(
            $"{unit}|{minQty:0.###}|{price:0.00}|{from:yyyy-MM-dd}|{to:yyyy-MM-dd}");

    /// <summary>
    /// Builds a "; "-joined text of what the payload would do. Unknown unit codes print "?" and
    /// unknown lists print "a price list".
    /// </summary>
    private static string Describe(
        ProductPricingPayload p,
        IReadOnlyDictionary<Guid, string> codes,
        IReadOnlyDictionary<Guid, string> lists)
    {
        var parts = new List<string>();
        BreaksPayload? section = p.Breaks;
        if (section != null)
        {
            IReadOnlyList<BreakPayload> set =
                section.Set ?? Array.Empty<BreakPayload>();
            // A breaks section with an empty Set means every break is removed, so it prints "no
            // quantity breaks" instead of an empty list.
            parts.Add(
                set.Count == 0
                    ? "no quantity breaks"
                    : "quantity breaks " + string.Join(
                        ", ",
                        set.Select(b => $"from {CatalogChanges.Qty(b.MinQty)} {codes.GetValueOrDefault(b.UnitId, "?")} {CatalogChanges.Money(b.Price)}")));
        }

        foreach (ListPricePayload entry in p.PriceLists ?? Array.Empty<ListPricePayload>())
        {
            string list = lists.GetValueOrDefault(entry.ListId, "a price list");
            parts.Add(
                entry.Price is decimal price
                    ? $"{list} {codes.GetValueOrDefault(entry.UnitId, "?")} {CatalogChanges.Money(price)}"
                    : $"out of {list}");
        }

        // For an unknown op, only the raw op text goes into the summary; the exception is left to
        // ApplyAsync.
        foreach (PromotionPayload promo in p.Promotions ?? Array.Empty<PromotionPayload>())
            parts.Add(
                promo.Op switch
                {
                    "create" => $"new promotion {promo.Name}"
                        + $": {CatalogChanges.Percent(promo.Percent ?? 0)} off {CatalogChanges.Day(promo.StartsOn)} to {CatalogChanges.Day(promo.EndsOn)}",
                    "update" => $"promotion {promo.Name} changed" + (promo.Percent is decimal percent ? $": {CatalogChanges.Percent(percent)} off" : string.Empty) + (promo.StartsOn is null && promo.EndsOn is null ? string.Empty : $", {CatalogChanges.Day(promo.StartsOn)} to {CatalogChanges.Day(promo.EndsOn)}"),
                    "end" => $"promotion {promo.Name} ended early: {promo.Reason}",
                    _ => promo.Op
                });

        var summary = parts.Count == 0 ? "no changes" : string.Join("; ", parts);
        // The summary is cut to its first 1000 characters, so a 1200-character summary loses its
        // last 200 with no marker.
        return summary.Length <= 1000 ? summary : summary[..1000];
    }
}
