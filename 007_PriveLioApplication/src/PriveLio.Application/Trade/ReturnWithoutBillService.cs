using PriveLio.Application.Fiscal;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>Takes back an item the customer brings without a bill of it. It is found by name,
/// there is no receipt, no bill number, no link to anything at all. There is no such sale, and
/// none can be invented - an invented number is a document nobody can find, and a fiscal
/// invoice must name the one it credits. So <c>SaleReturn.SaleId</c> stays empty (it has always
/// stayed empty for a counter return).
///
/// <para>For a bought item the amounts are predetermined: the price it sells at today, the tax
/// on it, the average cost. A different refund price is taken only with a reason.</para>
///
/// <para>An item the shop has never bought and never counted has no cost: it cannot be returned
/// without a bill. A "return" of an unknown cost would post a loss no-one can find again.</para></summary>
public sealed class ReturnWithoutBillService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    Numbering numbering,
    StockLedger stock,
    JournalPoster journal,
    Outbox outbox,
    IClock clock,
    FiscalService fiscal,
    ApprovalService approvals,
    ReturnService returns,
    MoneyAccountService moneyAccounts)
{
    public const string CommandType = "sale.return_without_bill";

    /// <summary>What the item sells at today, per the item's unit the customer asked for, and
    /// the cost that would be gone back - for the screen, off the line, before anything is posted.</summary>
    public async Task<ReturnPriceDto> PriceAsync(Actor actor, Guid productId, Guid unitId, CancellationToken ct)
    {
        actor.RequireAny("sale.return", "sale.post");

        var product = await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
            .SingleOrDefaultAsync(p => p.Id == productId && p.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", productId);
        var unit = product.Units.SingleOrDefault(u => u.Id == unitId) ??
            throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
        var cost = product.Kind == Domain.Catalog.ProductKind.NonStock ? 0 : await UnitCostAsync(actor, product.Id, ct);
        return new ReturnPriceDto(product.Id, unit.Id, product.Sku, product.DisplayName, unit.Code, unit.Name,
            TodayPrice(product, unit, clock.BusinessDate(clock.UtcNow)), product.TaxRate,
            cost is null ? NoCost(product) : null);
    }

    public async Task<ReturnDto> PostAsync(Actor actor, PostReturnWithoutBillRequest r, CancellationToken ct)
    {
        // Without an approval only staff who may take returns can post one.
        if (r.ApprovalId is null) actor.Require("sale.return");
        else actor.RequireAny("sale.return", "sale.post");
        var hash = RequestHash.Of(r);

        var id = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, CommandType, hash, ct) is { } done) return done;

            var use = await approvals.UseAsync(actor, r.ApprovalId, "return_without_bill",
                ApprovalSubjects.ReturnWithoutBill(r.CustomerId, r.RefundTender, r.Lines), ct);
            var poster = use?.Actor ?? actor;
            poster.Require("sale.return");

            if (string.IsNullOrWhiteSpace(r.Reason))
                throw new DomainException("return.reason_required", "Enter the reason for the return.",
                    new Dictionary<string, object?> { ["reason"] = "Why is it coming back?" });
            if (r.Lines is null || r.Lines.Count == 0)
                throw new DomainException("return.empty", "Choose at least one item to return.");

            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            var counter = await db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == r.CounterId &&
                c.BranchId == actor.BranchId, ct) ?? throw new NotFoundException("Counter", r.CounterId);
            var shift = await db.Shifts.AsNoTracking().SingleOrDefaultAsync(s => s.CounterId == counter.Id &&
                s.Status == Domain.Operations.ShiftStatus.Open, ct)
                ?? throw new DomainException("shift.not_open",
                    $"Open a shift on {counter.Name} before taking a return.");

            // Whoever the customer is, what happens to the money is still decided by the tender:
            // it goes back in coins, it goes back on someone else's account, or it stays the
            // shop's until they come for it.
            var refund = (Tender)r.RefundTender;
            var refundName = "";
            if (r.CustomerId is { } cid)
            {
                refundName = (await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid && c.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Customer", cid)).Name;
            }
            else if (SystemAccounts.IsCustomerAccount(refund))
                throw new DomainException("return.no_account",
                    "Choose the customer to refund to their khata or advance, or refund in money.",
                    new Dictionary<string, object?> { ["customerId"] = "Choose the customer." });

            var money = await moneyAccounts.ChooseAsync(actor.TenantId, refund, r.RefundMoneyAccountId,
                ct, field: "refundMoneyAccountId");
            // Every item on the bill is loaded in one go.
            var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
                .Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);

            var now = clock.UtcNow;
            var ret = new SaleReturn
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                LocationId = settings.DefaultLocationId, CounterId = counter.Id, ShiftId = shift.Id,
                SaleId = null, SaleNumber = "",
                CustomerId = r.CustomerId, BusinessDate = clock.BusinessDate(now),
                PostedAtUtc = now, RefundTender = refund,
                RefundMoneyAccountId = money.MoneyAccountId, RefundMoneyAccountName = money.Name,
                Reason = r.Reason.Trim(),
                CommandId = r.CommandId, StaffId = actor.StaffId
            };
            ret.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "return",
                ret.BusinessDate, ct);

            var credit = new List<PralInvoice.CreditLine>();
            foreach (var input in r.Lines)
            {
                if (!products.TryGetValue(input.ProductId, out var product))
                    throw new NotFoundException("Product", input.ProductId);
                var unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId) ??
                    throw new DomainException("uom.unknown",
                        $"That unit does not belong to '{product.DisplayName}'.");
                var baseQty = UnitConversion.ToBase(Qty.Positive(input.Qty, "quantity"), unit,
                    product.AllowFractionalBase);

                // What the item sells at today, if it has a price - it had one on the day when
                // it was sold, so normally it is already there and nothing is asked. Where it
                // has none, nothing is made up: the price is entered, and the reason it is
                // worth that is written on the refund.
                var today = TodayPrice(product, unit, ret.BusinessDate);
                var unitPrice = input.UnitPrice ?? today ??
                    throw new DomainException("return.price_required",
                        $"'{product.DisplayName}' has no price today. Enter the refund price and the reason.",
                        new Dictionary<string, object?> { ["productId"] = product.Id });

                if (unitPrice <= 0 || Money.Round(unitPrice) != unitPrice)
                    throw new DomainException("return.bad_price",
                        $"Enter the refund price of '{product.DisplayName}' in rupees and paisa, above zero.",
                        new Dictionary<string, object?> { ["productId"] = product.Id });
                var reason = string.IsNullOrWhiteSpace(input.PriceReason) ? null : input.PriceReason.Trim();
                if (unitPrice != today && reason is null)
                    throw new DomainException("return.price_reason_required",
                        today is { } t
                            ? $"'{product.DisplayName}' sells at Rs {t:#,##0.00} today. Enter why Rs {unitPrice:#,##0.00} is refunded."
                            : $"'{product.DisplayName}' has no price today. Enter why Rs {unitPrice:#,##0.00} is refunded.",
                        new Dictionary<string, object?> { ["productId"] = product.Id, ["priceToday"] = today });

                decimal unitCost;
                if (product.Kind == Domain.Catalog.ProductKind.NonStock) unitCost = 0;
                else
                {
                    var cost = await UnitCostAsync(actor, product.Id, ct);
                    if (cost is null) throw new DomainException("return.no_cost",
                        NoCost(product), new Dictionary<string, object?> { ["productId"] = product.Id });
                    unitCost = cost.Value;
                }

                var l = LineCalculator.Calculate(input.Qty, unitPrice, LineDiscount.None, product.TaxRate,
                    settings.PricesIncludeTax);
                var lineCost = Money.Round(unitCost * baseQty);

                var line = new SaleReturnLine
                {
                    Id = Ids.New(), ReturnId = ret.Id, SaleLineId = null, ProductId = product.Id,
                    Description = product.DisplayName,
                    UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
                    UnitCode = unit.Code, UnitQty = input.Qty, Factor = unit.FactorToBase, BaseQty = baseQty,
                    Net = l.Net, Tax = l.Tax, Cost = lineCost, RestockState = (StockState)input.RestockState,
                    PriceReason = unitPrice == today ? null : reason
                };
                ret.Lines.Add(line);
                credit.Add(new PralInvoice.CreditLine(product.Sku, product.DisplayName, unit.Name, input.Qty,
                    product.PctCode, product.TaxRate, product.ThirdSchedule, l.Net, l.Tax));

                if (product.Kind == Domain.Catalog.ProductKind.NonStock) continue;
                await stock.ReceiveAsync(poster, ret.LocationId, product.Id, (StockState)input.RestockState, baseQty, lineCost,
                    MovementType.CustomerReturn, new MovementSource("sale_return", ret.Id, line.Id, ret.BusinessDate),
                    new UnitSnapshot(unit.Code, input.Qty, unit.FactorToBase), ct);
            }

            ret.NetTotal = ret.Lines.Sum(l => l.Net);
            ret.TaxTotal = ret.Lines.Sum(l => l.Tax);
            ret.Total = ret.NetTotal + ret.TaxTotal;
            ret.CostTotal = ret.Lines.Sum(l => l.Cost);

            var entry = new JournalDraft()
                .Debit("4100", ret.NetTotal)
                .Debit("2200", ret.TaxTotal)
                .Credit(money.AccountCode, ret.Total,
                    partyType: SystemAccounts.IsCustomerAccount(refund) ? PartyType.Customer : null,
                    partyId: SystemAccounts.IsCustomerAccount(refund) ? r.CustomerId : null,
                    shiftId: refund == Tender.Cash ? shift.Id : null, tender: refund)
                .Debit("1200", ret.CostTotal)
                .Credit("5000", ret.CostTotal);

            db.SaleReturns.Add(ret);

            await fiscal.EnqueueReturnWithoutBillAsync(ret, credit, refundName, ct);

            await journal.PostAsync(poster, ret.BusinessDate, "sale_return", ret.Id, ret.Number,
                "Return without a bill: " + ret.Reason, entry, ct);
            var place = await StockPlaces.NameAsync(db, ret.LocationId, ct);
            await outbox.AddAsync(poster, "sale_return.posted", "sale_return", ret.Id,
                new
                {
                    returnId = ret.Id,
                    number = ret.Number, saleId = (Guid?)null,
                    withoutBill = true,
                    customerId = ret.CustomerId, businessDate = ret.BusinessDate,
                    netTotal = ret.NetTotal, taxTotal = ret.TaxTotal, total = ret.Total,
                    costTotal = ret.CostTotal, refundTender = ret.RefundTender,
                    refundMoneyAccountId = ret.RefundMoneyAccountId, refundMoneyAccountName = ret.RefundMoneyAccountName,
                    lines = ret.Lines.Select(l => new
                    {
                        lineId = l.Id, saleLineId = (Guid?)null, productId = l.ProductId, baseQty = l.BaseQty,
                        net = l.Net, tax = l.Tax, cost = l.Cost,
                        restockState = l.RestockState, reason = l.PriceReason, locationId = ret.LocationId,
                        locationName = place, unitCode = l.UnitCode, unitQty = l.UnitQty,
                        factor = l.Factor, description = l.Description
                    }),
                    counterId = ret.CounterId, shiftId = ret.ShiftId, reason = ret.Reason,
                    staffId = ret.StaffId, staffName = poster.StaffName, commandId = ret.CommandId,
                    refundReference = ret.RefundReference
                }, ct);

            guard.Record(actor, r.CommandId, CommandType, hash, "sale_return", ret.Id);
            use?.Complete("sale_return", ret.Id);
            return ret.Id;
        }, ct);
        await fiscal.ReportAfterPostingAsync(null, id, false);
        return await returns.GetAsync(actor, id, ct);
    }

    /// <summary>What the item sells at today, in the unit the customer brought. Today's price
    /// and today's tax, on today's rate - the rule of a return - so the credit note is of the
    /// tax at the rate it is paid at now. Null when there is no price to read: the shop asks
    /// for one rather than refunding ten rupees for a thing nobody priced.</summary>
    public static decimal? TodayPrice(Product product, ProductUnit unit, DateOnly today)
    {
        try
        {
            return PriceResolver.Resolve(new PriceRequest(unit, product.BaseUnit, today, PriceTier.Retail,
                product.Prices, Array.Empty<ContractPrice>()) { PromotionsAllowed = false }).UnitPrice;
        }
        catch (DomainException e) when (e.Code == "price.missing") { return null; }
    }

    /// <summary>The average cost of the sellable stock on hand; failing that, the cost per unit
    /// of the latest movement that carried a value. Null when the item has never had one.</summary>
    private async Task<decimal?> UnitCostAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        var by = await db.StockBalances.AsNoTracking().Where(b => b.TenantId == actor.TenantId &&
            b.ProductId == productId && b.State == StockState.Sellable)
            .Select(b => new { b.QtyBase, b.Value }).ToListAsync(ct);
        var qty = by.Sum(b => b.QtyBase);
        var value = by.Sum(b => b.Value);
        if (qty > 0 && value > 0) return Valuation.AverageUnitCost(qty, value);

        return await db.InventoryMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.ProductId == productId && m.QtyBase > 0 && m.Value > 0)
            .OrderByDescending(m => m.OccurredAtUtc)
            .Select(m => new { m.QtyBase, m.Value })
            .FirstOrDefaultAsync(ct) is { } b ? b.Value / b.QtyBase : null;
    }

    private static string NoCost(Product product) =>
        $"'{product.DisplayName}' has never been bought or counted in here, so it has no cost to go back at. " +
        "It cannot be returned without a bill.";
}
