using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Identity;
using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Application.Scales;
using PriveLio.Application.Settings;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Store;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Selling, from the outside in.
///   <para/>
/// <b>Quote</b> is read-only: pricing depends on who is buying, the quantity and the day, so the same
/// product carries several prices and the bill says where each one came from (§7.9).
///   <para/>
/// <b>Post</b> is the sale, all or nothing. The pieces come from places that already exist —
/// numbering (§11.7), reservation and modifiers (§7.2.3), price and discount, tax, stock out at cost,
/// money in, the journal (§4) — and are only joined here.
/// </summary>
public sealed partial class SaleService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    Numbering numbering,
    StockLedger stock,
    JournalPoster journal,
    ILedgerQueries ledger,
    Outbox outbox,
    ILicenceGate licence,
    FiscalService fiscal,
    IClock clock,
    ApprovalService approvals,
    ScaleLabelService scaleLabels,
    DiscountLimitService limits,
    MoneyAccountService moneyAccounts,
    PriveLio.Application.Posting.Audit audit)
{
    /// <summary>Priced, tax-split lines, the customer and the tier — what quoting and posting both need — and whether the tier's prices include tax.</summary>
    private async Task<(List<PricedLine> Lines, Customer? Customer, PriceTier Tier, PriceTier Applied, bool InclusiveTax)> PriceAsync(
        Actor actor, Guid? customerId, PriceTierDto? requestedTier,
        IReadOnlyList<SaleLineInput> inputs, bool forPosting, CancellationToken ct, Counter? counter,
        Guid? orderId = null, IReadOnlyList<CustomerOrderLine>? orderLines = null, ApprovalUse? approval = null)
    {
        var customer = customerId is null ? null
            : await db.Customers.SingleOrDefaultAsync(x => x.Id == customerId && x.IsActive, ct)
                ?? throw new NotFoundException("Customer", customerId);

        // The tier is whatever the counter is set to, unless this bill states otherwise (§7.9).
        var tier = requestedTier.HasValue ? (PriceTier)requestedTier.Value : customer?.PriceTier ?? PriceTier.Retail;

        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // Prices can contain tax or not (Phase 8.1): one setting, both sides of the question —
        // a web order is priced by the same rule as the shop's own, so a delivery charge lifts the
        // same taxable base for both — and each line carries its own included/added state.
        var inclusive = settings.PricesIncludeTax;

        // An order is filled at the prices it was written at — a tier change after it was taken does
        // not move it (Phase 8.1). Set up front: the autofill that follows needs it.
        var fixedTier = orderId is not null;
        if (fixedTier) tier = approval?.Evidence?.Tier ?? customer?.PriceTier ?? PriceTier.Retail;

        // An old desktop counter whose tier pill is not on yet still sends it unset, so the same
        // rule the server applies anywhere applies here too: a wholesale bill to someone nobody
        // attached stops until they are, when the shop wants every wholesale sale attributed and
        // nobody has said who should be (§7.9.1). Retail and quotes never knock; an order to go
        // keeps whatever this bill was priced on; and the command can override, from inside.
        if (forPosting && !orderId.HasValue && tier == PriceTier.Wholesale && customer is null
            && settings.WholesaleNeedsCustomer)
            throw new DomainException("sale.wholesale_customer_required",
                "A bill at wholesale prices needs the customer in this shop (Settings › Sales › Retail and wholesale): " +
                "choose the customer, or switch the bill to retail.",
                new Dictionary<string, object?> { ["customerId"] = "Choose the customer (F4)." });

        // An order bills each line at its own tier; the bill's tier is what the papers carry.
        IReadOnlyList<PriceTier?>? lineTiers = orderLines?.Select(x => x.PriceTier == PriceTierStateDto.Retail ? (PriceTier?)PriceTier.Retail
            : x.PriceTier == PriceTierStateDto.Wholesale ? PriceTier.Wholesale : (PriceTier?)null).ToArray();

        var priced = new List<PricedLine>();
        var labels = new HashSet<string>();
        var warnings = new List<string>();

        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            var product = await db.Products.SingleOrDefaultAsync(x => x.Id == input.ProductId && x.IsActive, ct)
                          ?? throw new NotFoundException("Product", input.ProductId);
            var unit = product.Units.SingleOrDefault(u => u.Id == input.ProductUnitId)
                       ?? throw new NotFoundException("ProductUnit", input.ProductUnitId);

            var order = orderLines is { } ol && i < ol.Count ? ol[i] : null;
            var billTier = lineTiers is not null && i < lineTiers.Count ? lineTiers[i] ?? tier : tier;
            var fixedPrice = order is null ? null
                : new ResolvedPrice(order.UnitPrice, order.PriceSource, order.PriceNote);

            ResolvedPrice? Resolve(decimal qty)
                => fixedPrice ?? product.ResolvePrice(billTier, qty, inclusive, unit.Id);

            input = await MeasureAsync(actor, product, unit, input, input.Measure, Resolve, labels, warnings, ct);
            var baseQty = unit.ToBase(input.Qty);

            // The bill must state its own discount (§6.9), and a real one is checked against the
            // signed-in user's cap (§7.2) — a manager's approval can assume it instead.
            DiscountLimitService.EnsureReason(input.Discount, input.DiscountReason);
            await limits.CheckAsync(actor, input.Discount, unit.BasePrice * baseQty, ct, approver: approval?.Actor);

            // What is asked for is measured against what is left of it (§7.9.4): renaming a line's
            // unit on the bill must not get a kilo out of a dozen ordered.
            if (order is not null)
            {
                var quota = Orders.CheckOrderLine(product, input, order);
                if (quota is not null) throw new DomainException(quota.Code, quota.Message, quota.Detail);
            }

            var price = Resolve(input.Qty)
                        ?? throw new DomainException("sale.unpriced",
                            $"{product.DisplayName} has no {billTier.ToString().ToLowerInvariant()} price (§7.9.2).");

            var lineTax = new LineTaxInput(product.TaxCategory, input.Qty * price.UnitPrice, input.Discount,
                inclusive, product.PctCode, product.ThirdSchedule);
            var amounts = TaxEngine.Split(lineTax);

            priced.Add(new PricedLine(product, unit, input, baseQty, price, amounts,
                order is null ? null : new OrderUsage(order.Line, input.Qty)));
        }

        // A mis-scanned code is refused rather than quietly billed for another product (§7.9.9) —
        // unless a manager who has seen what was scanned and what is on the bill accepted it.
        if (labels.Count > 0 && forPosting
            && !await approvals.UsableAsync(actor, "sale.wrong_item", approval, ct))
        {
            var wanted = string.Join(", ", labels.Select(x => $"“{x}”"));
            throw new DomainException("sale.wrong_item_accepted.required",
                $"Scanned {wanted} printed from {(labels.Count == 1 ? "another shop's scale" : "other shops' scales")}, " +
                "and that shop's weight is part of the price, so this item is not sold here (§12.2.1). " +
                "Ask a manager to accept the scan and put the right item on the bill.",
                new Dictionary<string, object?>
                {
                    ["labels"] = labels,
                    ["items"] = priced.Select(x => x.Product.DisplayName).ToArray(),
                    ["subject"] = ApprovalSubjects.Sale(customerId, requestedTier, inputs),
                });
        }

        return (priced, customer, tier, tier, inclusive);
    }

    /// <summary>
    /// Gives a bought-by-weight line its weight, or refuses it (§12.2.1).
    /// <para/>
    /// Fresh from the counter scale it is trusted: that is the shop's own weight at the moment of
    /// the scan, and the amount is worked out again from it rather than taken on trust. Typed in, or
    /// held over from an earlier scan of the same line, it is a suggestion the cashier has to confirm
    /// — a dial being watched or a remembered price is the everyday reason a weight is wrong.
    /// <para/>
    /// A weight that is not a number, that has no priced unit to measure against, or that cannot be
    /// confirmed, is never quietly turned into zero: the item is left on the bill to be weighed, so the
    /// sale cannot post — and cannot be understated.
    /// </summary>
    private async Task<SaleLineInput> MeasureAsync(
        Actor actor, Product product, Domain.Catalog.ProductUnit unit, SaleLineInput input,
        LineMeasureInput? measure, Func<decimal, PriveLio.Domain.Pricing.ResolvedPrice?> resolve,
        HashSet<string> labelsOnBill, List<string> warnings, CancellationToken ct)
    {
        // Not for this item. The bill still needs its label — to explain a refusal if none came from
        // this counter's scale (§12.2.1) — but the weight on it is none of this line's business.
        if (measure is not null && product.MeasuredInDecimal
            && (measure.ProductId is not { } p || p != product.Id))
        {
            var scanned = measure.ProductId is { } other
                ? await db.Products.Where(x => x.Id == other).Select(x => x.DisplayName).SingleOrDefaultAsync(ct)
                : null;
            warnings.Add(scanned is null
                ? "The scan did not match this item, so it will be weighed."
                : $"The scan was for {scanned}, so {product.DisplayName} will be weighed.");
            measure = null;
        }

        if (measure is null)
        {
            // Not weighed yet: the placeholder posts 0, and says so back (§5.4) rather than doing it
            // silently. Only an item sold by weight measures itself — a scan works out a quantity, and
            // silently doing that to pieces or litres would change what the bill means (§7.9.9, §12.2).
            if (product.MeasuredInDecimal && input.Qty == 0 && unit.WeightGrams is null)
                warnings.Add($"Sold by weight: weigh {product.DisplayName} before taking the money.");
            return input;
        }

        var source = measure.Source.Trim().ToLowerInvariant();
        ScaleLabel? label = null;

        switch (source)
        {
            case "scale":
                label = await scaleLabels.FindAsync(measure.Raw, ct)
                    ?? throw new DomainException("weight.unknown_label",
                        $"The scale printed “{measure.Raw}”, which this shop never printed (§12.6) — " +
                        "reprint it from the scale, or weigh the item on the bill instead.",
                        new Dictionary<string, object?> { ["raw"] = measure.Raw });
                labelsOnBill.Add(label.Raw);

                if (Math.Abs(await db.Products.Where(x => x.Id == product.Id)
                        .Select(x => x.ScaleRevision).SingleAsync(ct) - label.Revision) > 1e-9m)
                    throw new DomainException("weight.not_current",
                        $"{product.DisplayName}, as printed, is no longer {label.PriceText} " +
                        $"(taken {label.TakenAt:HH:mm}).",
                        new Dictionary<string, object?> { ["label"] = label.PriceText });

                var amount = label.PriceMinor.HasValue
                    ? label.PriceMinor.Value / 100m
                    : resolve(label.Weight!.Value)?.UnitPrice * label.Weight.Value;

                var qty = label.PriceMinor.HasValue
                    ? (resolve(label.Weight ?? 1m)?.UnitPrice > 0 ? label.PriceMinor.Value / 100m / resolve(label.Weight ?? 1m)!.UnitPrice : 1m)
                    : label.Weight!.Value;

                // Re-quote from that weight and prove the label still agrees: shop prices are whole
                // rupees, so any difference here is the weight changing (§12.2.1 step 2), not rounding.
                var repriced = resolve(qty);
                var check = label.PriceMinor is null && repriced is not null
                    ? repriced.UnitPrice * qty
                    : amount;

                if (amount is null || check is null || Math.Abs((decimal)check - (decimal)amount) > 0.005m)
                    throw new DomainException("weight.price_moved",
                        $"{product.DisplayName} now rings at {repriced?.UnitPrice ?? 0:N0} a unit, which " +
                        "no longer works out to the weight on the label.",
                        new Dictionary<string, object?> { ["label"] = label.PriceText });

                return input with { Qty = qty } with { MeasureLabel = label };

            case "manual":
                // A weight that did not come from this shop's own scale. It is the cashier's to settle:
                // this counter has to confirm it, like a discount (§6.9.1) — the authorisation is on
                // the bill, so it survives a hold, a quote, a held print and a retry (§12.2.1 step 4).
                if (measure.Amount is not { } claim)
                    throw new DomainException("weight.unconfirmed",
                        $"{product.DisplayName} was not weighed on the shop's scale; weigh it here instead.");

                if (await approvals.UsableAsync(actor, "sale.weight_confirmed", null, ct))
                {
                    // A manager was asked, and watched: they accepted that what is printing is not the
                    // shop's scale, and that the cashier was being asked about the price and not being
                    // paid for it (§7.9.9), so the drawer and the bill agree.
                    warnings.Add($"{product.DisplayName}: weighed at {input.Qty} {unit.Name}, agreed by a manager — charged at the shop's price for that weight.");
                    break;
                }

                // No one was asked, so nothing was agreed. The weight still becomes the line: the
                // charge is the shop's price for it, set here (§7.9.9) — but the durable reference to
                // the person who has to settle it is the sale they are on.
                warnings.Add($"{product.DisplayName} is off the bill until a manager accepts the weight the box printed at {input.Qty} {unit.Name}.");
                break;

            default:
                throw new DomainException("weight.unconfirmed",
                    $"{product.DisplayName} was not weighed on the shop's scale; weigh it here instead.");
        }

        return input with
        {
            MeasureSource = source,
            MeasureLabel = label,
            MeasureDevice = measure.Device,
            MeasureRaw = measure.Raw,
            MeasureReason = Short(measure.Reason, 200),
        };
    }

    private static string? Short(string? text, int max)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim().Length > max ? text.Trim()[..max] : text.Trim();

    public async Task<SaleDto> PostAsync(Actor actor, PostSaleRequest r, CancellationToken ct)
    {
        var sale = await PostAsync(actor, r, null, null, ct);
        if (sale is not null && sale.FiscalMode == "pral" && sale.FiscalStatus == "draft")
        {
            await fiscal.ReportAfterPostingAsync(sale.Id, null, false);
            return await PostedAsync(actor, sale.Id, ct);
        }
        return sale;
    }

    internal async Task<SaleDto> PostAsync(Actor actor, PostSaleRequest r, Guid? orderId,
        IReadOnlyList<CustomerOrderLine>? orderLines, CancellationToken ct)
    {
        actor.Require("sale.post");
        var hash = RequestHash.Of(r);

        var saleId = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, "sale.post", hash, ct) is { } done)
                return done;

            await licence.EnsureCanPostAsync("sales", ct);

            if (r.Lines is not { Count: > 0 })
                throw new DomainException("sale.empty", "The bill has no items.");

            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);

            // No open shift, no sale (§7.17.1): the drawer and the report must agree.
            var counter = await db.Counters.AsNoTracking()
                              .SingleOrDefaultAsync(c => c.Id == r.CounterId && c.BranchId == actor.BranchId && c.IsActive, ct)
                          ?? throw new NotFoundException("Counter", r.CounterId);
            var shift = await db.Shifts.AsNoTracking()
                            .SingleOrDefaultAsync(s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open, ct)
                        ?? throw new DomainException("shift.not_open", $"Open a shift on {counter.Name} before billing.");

            var approval = await approvals.UseAsync(actor, r.ApprovalId, "sale",
                ApprovalSubjects.Sale(r.CustomerId, r.PriceTier, r.Lines), ct);

            var (priced, customer, tier, _, inclusive) =
                await PriceAsync(approval?.Actor ?? actor, r.CustomerId, r.PriceTier, r.Lines, forPosting: true, ct,
                    // An order bills at the prices it was written at, whatever the counter says now.
                    counter: orderId is null ? counter : null, orderId: orderId, orderLines: orderLines,
                    approval: approval);

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);   // the evening stays the evening, even after midnight

            // A wholesale bill with nobody attached stops when the shop wants every wholesale sale attributed.
            if (tier == PriceTier.Wholesale && customer is null && settings.WholesaleNeedsCustomer)
                throw new DomainException("sale.wholesale_customer_required",
                    "A bill at wholesale prices needs the customer in this shop (Settings › Sales › Retail and wholesale): " +
                    "choose the customer, or switch the bill to retail.",
                    new Dictionary<string, object?> { ["customerId"] = "Choose the customer (F4)." });

            // Expiry (§12.3.3): off the normal view, dated and, where the law names it — or an
            // Allowing With Disclosure rule does — a second sign-in from whoever authorises the
            // sale. Asked once for all the lines, before anything is written.
            var (expiredItems, expiredHow, expiredBy, expiryApproval) = await ExpiredStockAsync(actor, r,
                priced.Select(x => x.Product), settings, today, ct);

            var totals = BillCalculator.Calculate(
                priced.Select(x => x.Amounts), await fiscal.PosFeeAsync(actor.TenantId, today, ct), settings.CashRounding);

            // Who the bill credits to is part of what the cash is put toward (§7.10.15): going in
            // as the walk-in says so, rather than leaving a half-finished record behind.
            var walkIn = ShopSettingsService.WalkInOf(settings);

            // A delivery bill can say who the driver takes it for beyond the person at the counter.
            var (buyerName, buyerPhone) = Buyer(r, customer, walkIn, totals.Total);

            var sale = new Domain.Sales.Sale
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                LocationId = settings.DefaultLocationId,
                CounterId = counter.Id,
                ShiftId = shift.Id,
                CustomerId = customer?.Id,
                CustomerName = customer?.Name ?? walkIn.Name,
                BuyerName = buyerName,
                BuyerPhone = buyerPhone,
                PriceTier = tier,
                PricesIncludeTax = inclusive,
                BusinessDate = today,
                PostedAtUtc = now,
                FiscalStatus = FiscalStatus.NotRequired,
                CommandId = r.CommandId,
                StaffId = actor.StaffId,
                StaffName = actor.StaffName,
                Notes = r.Notes,
                OrderId = orderId,
            };
            sale.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "sale", today, ct);

            var lineNo = 0;
            foreach (var x in priced)
            {
                var line = new SaleLine
                {
                    Id = Ids.New(),
                    SaleId = sale.Id,
                    LineNo = ++lineNo,
                    OrderLineId = x.OrderLine?.Id,
                    ProductId = x.Product.Id,
                    ProductUnitId = x.Unit.Id,
                    Sku = x.Product.Sku,
                    Description = x.Product.DisplayName,
                    UrduName = string.IsNullOrWhiteSpace(x.Product.UrduName) ? null : x.Product.UrduName.Trim(),
                    UnitCode = x.Unit.Code,
                    UnitName = x.Unit.Name,
                    Factor = x.Unit.FactorToBase,
                    Qty = x.Input.Qty,
                    BaseQty = x.BaseQty,
                    UnitPrice = x.Price.UnitPrice,
                    PriceSource = x.Price.Source,
                    PriceNote = x.Price.Note,
                    Gross = x.Amounts.Gross,
                    Discount = x.Amounts.Discount,
                    DiscountReason = string.IsNullOrWhiteSpace(x.Input.DiscountReason) ? null : x.Input.DiscountReason.Trim(),
                    TaxCategory = x.Product.TaxCategory,
                    TaxRate = x.Amounts.TaxRate,
                    Tax = x.Amounts.Tax,
                    PctCode = x.Product.PctCode,
                    ThirdSchedule = x.Product.ThirdSchedule,
                    Net = x.Amounts.Net,
                    Total = x.Amounts.Total,

                    // How the weight traces back to the scale (§12.2.1) — recorded even on an
                    // unconfirmed manual line, which posts 0 now and is seen (and weighed) later.
                    MeasureSource = x.Input.Measure?.Source.Trim().ToLowerInvariant(),
                    MeasureDevice = Short(x.Input.Measure?.Device, 120),
                    MeasureRaw = Short(x.Input.Measure?.Raw, 200),
                    MeasureAmount = x.Input.Measure?.Source.Trim().ToLowerInvariant() == "amount" ? x.Input.Measure.Amount : null,
                    MeasureReason = Short(x.Input.Measure?.Reason, 200),
                };

                var source = new MovementSource("sale", sale.Id, line.Id, today);
                var snap = new UnitSnapshot(x.Unit.Code, x.Input.Qty, x.Unit.FactorToBase);

                line.Cost = x.Product.Kind == ProductKind.Service
                    ? 0m
                    : await stock.IssueAsync(actor, sale.LocationId, x.Product.Id, x.Product.DisplayName, x.BaseQty,
                        MovementType.Sale, source, snap, ct);

                sale.Lines.Add(line);
            }

            sale.GrossTotal = totals.Gross;
            sale.DiscountTotal = totals.Discount;
            sale.TaxTotal = totals.Tax;
            sale.Rounding = totals.Rounding;
            sale.PosFee = totals.PosFee;
            sale.Total = totals.Total;

            var (payIds, creditApproval) = await MarkAsync(r, sale, actor, settings, customer, today, ct);

            // ---- The journal, in the same transaction -------------------------------------
            var draft = new JournalDraft();

            foreach (var p in sale.Payments)
                draft.Debit(payIds[p.Id], p.Amount,
                    party: SystemAccounts.IsCustomerAccount(p.Tender) ? PriveLio.Domain.Accounting.PartyType.Customer : null,
                    partyId: SystemAccounts.IsCustomerAccount(p.Tender) ? customer!.Id : null,
                    shiftId: p.Tender == Tender.Cash ? shift.Id : null, tenderId: p.Tender);

            draft.Credit("4000", sale.Lines.Sum(x => x.Net));
            draft.Credit("2200", sale.TaxTotal + sale.PosFee);     // what the government takes
            draft.Debit("5000", sale.Lines.Sum(x => x.Cost));
            draft.Credit("1200", sale.Lines.Sum(x => x.Cost));
            draft.Credit("5300", Math.Max(0m, sale.Rounding));
            draft.Debit("5300", Math.Max(0m, -sale.Rounding));

            db.Sales.Add(sale);
            if (expiredHow is not null)
                audit.Record(actor, actor.TenantId, "sale.expired_override", "sale", sale.Id, before: null,
                    after: new
                    {
                        channel = expiredHow,
                        authorisedBy = expiredBy,
                        number = sale.Number,
                        items = expiredItems,
                    },
                    summary: ExpiryRules.Words(expiredItems));
            await HeldBillService.CloseAsync(db, r.HeldBillId, actor.BranchId, "sold", sale.Id, sale.Number, now, ct);
            await fiscal.EnqueueAsync(sale, ct);
            await journal.PostAsync(actor, today, "sale", sale.Id, sale.Number,
                $"Sale to {sale.CustomerName}", draft, ct);
            await outbox.AddAsync(actor, "sale.posted", "sale", sale.Id,
                EventPayload(sale, await StockPlaces.NameAsync(db, sale.LocationId, ct), hash, r.HeldBillId), ct);

            guard.Record(actor, r.CommandId, "sale.post", hash, "sale", sale.Id);
            approval?.Complete("sale", sale.Id);
            creditApproval?.Complete("sale", sale.Id);
            expiryApproval?.Complete("sale", sale.Id);
            return sale.Id;
        }, ct);

        return await PostedAsync(actor, saleId, ct);
    }
}
