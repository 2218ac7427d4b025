/*
 * Picks one unit price for a sales line from the data in a PriceRequest and returns it with its
 * source, tier and a label. Resolve first checks a manual price, then the newest contract in
 * force; otherwise BasePrice works through the price list, tier, retail and base-unit-derived
 * prices, and throws when none exists. Resolve then lets a quantity break and a retail promotion
 * compete against that base price. Every date check uses the request's OnDate, and Find chooses
 * among the stored prices.
 */
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Pricing;

/// <summary>
/// How one line's unit price is decided.
///
/// Contract prices override price lists, lists override tier prices, tier prices
/// override the ordinary one, and a manual price replaces all of them. Promotions
/// are added last, only to retail standard or tier prices, and never touch contract,
/// list or manual prices. A quantity break or a promotion is used only where it is
/// cheaper than the price found so far.
/// </summary>
public static class PriceResolver
{
    public static ResolvedPrice Resolve(PriceRequest r)
    {
        // A manual price returns before any lookup, so contracts, breaks and promotions are never
        // consulted.
        if (r.ManualPrice is { } manual)
        {
            return new ResolvedPrice(Money.NonNegative(manual, "price"), PriceSource.ManualOverride);
        }

        // Among this unit's contracts in force on OnDate, the one that started latest wins.
        var contract = r.ContractPrices
            .Where(c => c.ProductUnitId == r.Unit.Id && IsEffective(c.EffectiveFrom, c.EffectiveTo, r.OnDate))
            .OrderByDescending(c => c.EffectiveFrom)
            .FirstOrDefault();

        if (contract is not null)
        {
            return new ResolvedPrice(contract.Price, PriceSource.CustomerContract);
        }

        var basePrice = BasePrice(r);
        var best = basePrice;

        // The break used is the one with the highest MinQty not above Qty; with breaks at 10 and
        // 50 and Qty 30, the 10 break applies. Equal MinQty values fall back to the latest
        // EffectiveFrom.
        var qtyBreak = r.QuantityBreaks
            .Where(b => b.ProductUnitId == r.Unit.Id && b.MinQty <= r.Qty && b.InForceOn(r.OnDate))
            .OrderByDescending(b => b.MinQty)
            .ThenByDescending(b => b.EffectiveFrom)
            .FirstOrDefault();

        // The break keeps the base price's tier, so the line still reports which tier it came
        // from.
        if (qtyBreak is not null && qtyBreak.Price < best.UnitPrice)
        {
            best = new ResolvedPrice(
                qtyBreak.Price,
                PriceSource.QuantityBreak,
                basePrice.Tier,
                $"From {qtyBreak.MinQty:0.###} {r.Unit.Code}");
        }

        // Promotions are considered only when the request allows them and the base price is a
        // retail standard or tier price; list and derived prices skip this block.
        if (r.PromotionsAllowed && basePrice.Source is PriceSource.StandardPrice or PriceSource.TierPrice
            && basePrice.Tier == PriceTier.Retail)
        {
            // The largest discount wins, and ordinal name order breaks ties so the choice does not
            // depend on input order.
            var promotion = r.Promotions
                .Where(p => p.RunsOn(r.OnDate) && p.Covers(r.Unit.ProductId, r.BrandId, r.Category))
                .OrderByDescending(p => p.DiscountPercent)
                .ThenBy(p => p.Name, StringComparer.Ordinal)
                .FirstOrDefault();

            if (promotion is not null)
            {
                // The discount applies to the base price, not to a break: base 10.00 at 15% gives
                // 10.00 × 85 / 100 = 8.50, which wins only if it is below the current best.
                var discounted = Money.Round(basePrice.UnitPrice * (100m - promotion.DiscountPercent) / 100m);
                if (discounted < best.UnitPrice)
                {
                    best = new ResolvedPrice(discounted, PriceSource.Promotion, PriceTier.Retail, promotion.Name,
                        promotion.AllowBelowCost);
                }
            }
        }

        return best;
    }

    private static ResolvedPrice BasePrice(PriceRequest r)
    {
        var list = r.PriceList;
        if (list is not null && list.InForceOn(r.OnDate))
        {
            var onTheList = list.Items.FirstOrDefault(i => i.ProductUnitId == r.Unit.Id);
            if (onTheList is not null)
            {
                return new ResolvedPrice(onTheList.Price, PriceSource.PriceList, null, list.Name);
            }

            // Because && binds tighter than ||, a rule matches on brand, or, when it has no brand,
            // on category ignoring case. Brand rules sort ahead of category rules, then the larger
            // discount wins.
            var rule = list.Rules
                .Where(x => x.BrandId.HasValue && x.BrandId == r.BrandId ||
                            x.BrandId is null && x.Category is not null &&
                            string.Equals(x.Category, r.Category, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.BrandId.HasValue)
                .ThenByDescending(x => x.DiscountPercent)
                .FirstOrDefault();

            if (rule is not null)
            {
                // The rule discounts the retail price; if the unit has none, even derived,
                // resolution falls through to tier pricing.
                var standard = Standard(r);
                if (standard is not null)
                {
                    var discounted = Money.Round(standard.UnitPrice * (100m - rule.DiscountPercent) / 100m);
                    return new ResolvedPrice(discounted, PriceSource.PriceList, null,
                        $"{list.Name}, {rule.DiscountPercent:0.##}% off");
                }
            }
        }

        // Retail customers skip this step because the retail price is handled next.
        if (r.Tier != PriceTier.Retail)
        {
            var tiered = Find(r, r.Unit.Id, r.Tier);
            if (tiered is not null)
            {
                return new ResolvedPrice(tiered.Value, PriceSource.TierPrice, r.Tier);
            }
        }

        var standardPrice = Find(r, r.Unit.Id, PriceTier.Retail);
        if (standardPrice is not null)
        {
            return new ResolvedPrice(standardPrice.Value, PriceSource.StandardPrice, PriceTier.Retail);
        }

        // A bigger pack with no price of its own is priced from the base unit times
        // the pack's factor: the customer's tier first, then retail.
        if (r.Unit.Id != r.BaseUnit.Id)
        {
            // The customer's tier is tried before retail for the base unit.
            foreach (var tier in r.Tier == PriceTier.Retail
                ? new[] { PriceTier.Retail }
                : new[] { r.Tier, PriceTier.Retail })
            {
                var fromBase = Find(r, r.BaseUnit.Id, tier);
                if (fromBase is not null)
                {
                    // A base price of 2.50 with a pack factor of 12 gives 30.00.
                    return new ResolvedPrice(
                        Money.Round(fromBase.Value * r.Unit.FactorToBase),
                        PriceSource.DerivedFromBaseUnit,
                        tier);
                }
            }
        }

        // Reached only when no list, tier, retail or derived price exists on that date.
        throw new DomainException("price.missing",
            $"No price is set for {r.Unit.Name} on {r.OnDate:yyyy-MM-dd}.",
            new Dictionary<string, object?> { ["unitId"] = r.Unit.Id });
    }

    /// <summary>
    /// Returns the retail price for the unit, derived from the base unit if needed, or null; the
    /// price-list rule discount is applied to it.
    /// </summary>
    private static ResolvedPrice? Standard(PriceRequest r)
    {
        var own = Find(r, r.Unit.Id, PriceTier.Retail);
        if (own is not null)
        {
            return new ResolvedPrice(own.Value, PriceSource.StandardPrice, PriceTier.Retail);
        }

        if (r.Unit.Id != r.BaseUnit.Id)
        {
            var fromBase = Find(r, r.BaseUnit.Id, PriceTier.Retail);
            if (fromBase is not null)
            {
                return new ResolvedPrice(Money.Round(fromBase.Value * r.Unit.FactorToBase),
                    PriceSource.DerivedFromBaseUnit, PriceTier.Retail);
            }
        }

        return null;
    }

    /// <summary>
    /// Among matching prices in force, the latest EffectiveFrom wins, then the most recently
    /// created; returns null when none match.
    /// </summary>
    private static decimal? Find(PriceRequest r, Guid unitId, PriceTier tier)
    {
        return r.Prices
            .Where(p => p.ProductUnitId == unitId && p.Tier == tier && IsEffective(p.EffectiveFrom, p.EffectiveTo, r.OnDate))
            .OrderByDescending(p => p.EffectiveFrom)
            .ThenByDescending(p => p.CreatedAtUtc)
            .Select(p => (decimal?)p.Price)
            .FirstOrDefault();
    }

    /// <summary>
    /// Both ends are inclusive, and a null end means open-ended.
    /// </summary>
    private static bool IsEffective(DateOnly from, DateOnly? to, DateOnly on)
        => from <= on && (to is null || on <= to);
}
