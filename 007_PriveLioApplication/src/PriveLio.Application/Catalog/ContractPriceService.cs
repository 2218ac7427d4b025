using PriveLio.Domain.Identity;
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Application.Posting;

namespace PriveLio.Application.Catalog;

/// <summary>
/// Per-customer contract prices: loading them for the settings page, reading what an
/// item costs for a customer, and saving the whole list back at once.
/// </summary>
public sealed class ContractPriceService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;

    /// <summary>The most contract prices one customer can have. A duplicate check over
    /// the group runs on save; this keeps that bounded.</summary>
    public const int MaxPrices = 2000;

    public ContractPriceService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
        => (this.db, this.uow, this.audit, this.clock) = (db, uow, audit, clock);

    /// <summary>
    /// Every contract price a customer has, along with each item's standard taka price
    /// for the same unit, so the table can show what the contract knocks off. Items come
    /// back in alphabetical order.
    /// </summary>
    public async Task<ContractPriceListDto> ListAsync(Actor actor, Guid customerId, CancellationToken ct)
    {
        actor.RequireAny("sale.post", Permissions.PricingManage, Permissions.ReportsView);

        Customer customer = await db.Customers.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == customerId && c.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Customer", customerId);

        List<ContractPrice> prices = await db.ContractPrices.AsNoTracking()
            .Where(c => c.CustomerId == customerId && c.TenantId == actor.TenantId)
            .ToListAsync(ct);

        // Only the units this customer has a price on, and their items with every unit
        // and price on it, to read each one's standard price.
        List<Guid> unitIds = [.. prices.Select(p => p.ProductUnitId).Distinct()];
        List<Guid> productIds = await db.ProductUnits.AsNoTracking()
            .Where(u => unitIds.Contains(u.Id))
            .Select(u => u.ProductId).Distinct().ToListAsync(ct);

        List<Product> products = await db.Products.AsNoTracking()
            .Include(p => p.Units)
            .Include(p => p.Prices)
            .Where(p => productIds.Contains(p.Id))
            .ToListAsync(ct);

        Dictionary<Guid, (ProductUnit unit, Product product)> byUnit = products
            .SelectMany(p => p.Units.Select(u => (unit: u, product: p)))
            .ToDictionary(x => x.unit.Id);

        DateOnly today = clock.BusinessDate(clock.UtcNow);
        var lines = prices
            .Where(c => byUnit.ContainsKey(c.ProductUnitId))
            .Select(c =>
            {
                var (unit, product) = byUnit[c.ProductUnitId];
                return new ContractPriceDto(
                    c.Id, product.Id, unit.Id,
                    product.Sku, product.Title, product.Variant,
                    unit.Code, unit.Name,
                    c.Price, StandardPrice(product, unit, today),
                    c.EffectiveFrom, c.EffectiveTo,
                    InForce: c.EffectiveFrom <= today && (c.EffectiveTo is null || c.EffectiveTo >= today));
            })
            .OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Variant).ThenBy(i => i.UnitCode).ThenBy(i => i.EffectiveFrom)
            .ToList();

        return new ContractPriceListDto(customer.Id, customer.Name, customer.ContractPricesVersion, lines);
    }

    /// <summary>
    /// Replaces everything a customer has: what is in the request becomes the whole set.
    /// A line with no end date has no end. Two prices for the same
    /// unit cannot cover the same days.
    /// </summary>
    public async Task<ContractPriceListDto> SaveAsync(
        Actor actor, Guid customerId, SaveContractPricesRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.PricingManage);

        DateOnly today = clock.BusinessDate(clock.UtcNow);
        List<ContractPriceInput> inputs = (r.Prices ?? [])
            .Select(p => p with { EffectiveFrom = p.EffectiveFrom ?? today })
            .ToList();

        if (inputs.Count > MaxPrices)
            throw new DomainException("contract_price.too_many",
                $"A customer can have up to {MaxPrices:#,0} contract prices.");

        // Each price on its own: above zero, at most two
        // decimal places, and an end date that is not before its start.
        foreach (var p in inputs)
        {
            if (p.Price <= 0)
                throw new DomainException("contract_price.bad_price",
                    "Every contract price must be above zero.",
                    new Dictionary<string, object?> { ["productId"] = p.ProductId, ["unitId"] = p.UnitId });
            Money.NonNegative(p.Price, "price");
            if (Money.Round(p.Price) != p.Price)
                throw new DomainException("contract_price.bad_price",
                    "A price has at most two decimal places.",
                    new Dictionary<string, object?> { ["productId"] = p.ProductId, ["unitId"] = p.UnitId });
            if (p.EffectiveTo is { } to && to < p.EffectiveFrom)
                throw new DomainException("validation.failed", "A contract price ends before it starts.",
                    new Dictionary<string, object?>
                    {
                        ["effectiveTo"] = "The end date is before the start date.",
                        ["unitId"] = p.UnitId
                    });
        }

        // Two prices for the same unit cannot cover the same days: one of them would
        // silently never apply.
        foreach (var unit in inputs.GroupBy(p => p.UnitId))
        {
            List<ContractPriceInput> ranges = unit.OrderBy(p => p.EffectiveFrom).ToList();
            for (int i = 1; i < ranges.Count; i++)
            {
                DateOnly? previousEnds = ranges[i - 1].EffectiveTo;
                if (previousEnds is not null && previousEnds.Value < ranges[i].EffectiveFrom) continue;

                throw new DomainException("contract_price.duplicate",
                    "An item's unit has two contract prices for the same days. " +
                    "Keep one, or give them dates that do not overlap.",
                    new Dictionary<string, object?>
                    {
                        ["productId"] = unit.First().ProductId,
                        ["unitId"] = unit.Key
                    });
            }
        }

        await uow.WriteAsync(async () =>
        {
            Customer customer = await db.Customers
                .SingleOrDefaultAsync(c => c.Id == customerId && c.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Customer", customerId);
            if (customer.ContractPricesVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    customer.Name + "'s contract prices were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = customer.ContractPricesVersion });

            // Every unit a line is for has to be one of its item's, in this tenant.
            List<Guid> unitIds = [.. inputs.Select(i => i.UnitId).Distinct()];
            Dictionary<Guid, ProductUnit> units = await db.Products.AsNoTracking()
                .Where(p => p.TenantId == actor.TenantId)
                .SelectMany(p => p.Units)
                .Where(u => unitIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, ct);
            foreach (ContractPriceInput input in inputs)
            {
                if (!units.TryGetValue(input.UnitId, out ProductUnit? unit) || unit.ProductId != input.ProductId)
                    throw new DomainException("uom.unknown", "A unit in the contract prices does not belong to its item.",
                        new Dictionary<string, object?> { ["productId"] = input.ProductId, ["unitId"] = input.UnitId });
            }

            // The before snapshot for the audit trail, then the new set replaces it.
            List<ContractPrice> previous = await db.ContractPrices
                .Where(c => c.CustomerId == customerId && c.TenantId == actor.TenantId)
                .ToListAsync(ct);
            var before = previous
                .OrderBy(c => c.ProductUnitId).ThenBy(c => c.EffectiveFrom)
                .Select(c => new { UnitId = c.ProductUnitId, c.Price, c.EffectiveFrom, c.EffectiveTo }).ToList();
            db.ContractPrices.RemoveRange(previous);
            foreach (ContractPriceInput input in inputs)
                db.ContractPrices.Add(new ContractPrice
                {
                    Id = Ids.New(),
                    TenantId = actor.TenantId,
                    CustomerId = customerId,
                    ProductUnitId = input.UnitId,
                    Price = input.Price,
                    EffectiveFrom = input.EffectiveFrom!.Value,
                    EffectiveTo = input.EffectiveTo
                });

            customer.ContractPricesVersion++;

            audit.Record(actor, actor.TenantId, "customer.contract_prices", "customer", customer.Id,
                new { Prices = before },
                new
                {
                    Prices = inputs.OrderBy(i => i.UnitId).ThenBy(i => i.EffectiveFrom)
                        .Select(i => new { i.UnitId, i.Price, i.EffectiveFrom, i.EffectiveTo }).ToList()
                });
            return true;
        }, ct);

        return await ListAsync(actor, customerId, ct);
    }

    /// <summary>
    /// An item's standard taka price for one unit, for comparing against what it costs
    /// for a customer. Null where no price can be resolved. Never discounted.
    /// </summary>
    private static decimal? StandardPrice(Product p, ProductUnit unit, DateOnly today)
    {
        try
        {
            return PriceResolver.Resolve(new PriceRequest(unit, p.BaseUnit, today,
                PriceTier.Retail, p.Prices, [], null) { PromotionsAllowed = false }).UnitPrice;
        }
        catch (DomainException)
        {
            return null;
        }
    }
}
