/*
 * Prices and posts sales. PriceAsync loads the customer, products, contracts, breaks, promotions,
 * price list, stock and discount cap once, then prices each line, checking discount reasons and
 * limits. The internal PostAsync works inside one unit-of-work write. It replays a repeated
 * command and checks the licence, counter and open shift. It then prices the lines, builds the
 * sale while issuing stock at cost, sets totals, takes payments, drafts the journal, and queues
 * fiscal, journal, outbox and audit work. The public PostAsync then reports a draft PRAL sale once
 * the write has finished.
 */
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
        // A customer id that is unknown, belongs to another tenant or is inactive is reported as
        // not found.
        var customer = customerId is null ? null
            : await db.Customers.SingleOrDefaultAsync(x => x.Id == customerId && x.TenantId == actor.TenantId && x.IsActive, ct)
                ?? throw new NotFoundException("Customer", customerId);

        // The tier is whatever the customer is set to, unless this bill states otherwise (§7.9).
        var tier = requestedTier.HasValue ? (PriceTier)requestedTier.Value : customer?.PriceTier ?? PriceTier.Retail;
        // The store settings are a single row; SingleAsync fails unless exactly one exists.
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var inclusive = settings.PricesIncludeTax;

        // Checked only when posting and not for bills from an order, so a wholesale quote with no
        // customer still prices.
        if (forPosting && !orderId.HasValue && tier == PriceTier.Wholesale && customer is null
            && settings.WholesaleNeedsCustomer)
            throw new DomainException("sale.wholesale_customer_required",
                "A bill at wholesale prices needs the customer in this shop (Settings › Sales › Retail and wholesale): " +
                "choose the customer, or switch the bill to retail.",
                new Dictionary<string, object?> { ["customerId"] = "Choose the customer (F4)." });

        var today = clock.BusinessDate(clock.UtcNow);
        // Each product is loaded once, however many lines name it.
        var ids = inputs.Select(i => i.ProductId).Distinct().ToList();
        var products = await db.Products.Include(x => x.Units).Include(x => x.Prices)
            .Where(x => x.TenantId == actor.TenantId && ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // Contracts, quantity breaks, active promotions and the customer's price list are read
        // once here and shared by every line.
        var contracts = customer is null ? [] : await db.ContractPrices.AsNoTracking()
            .Where(c => c.CustomerId == customer.Id).ToListAsync(ct);
        var breaks = await db.QuantityBreaks.AsNoTracking().Where(q => ids.Contains(q.ProductId)).ToListAsync(ct);
        var promotions = await db.Promotions.AsNoTracking().Include(x => x.Products).Where(x => x.IsActive).ToListAsync(ct);
        var priceList = customer?.PriceListId is { } listId
            ? await db.PriceLists.AsNoTracking().Include(x => x.Items).Include(x => x.Rules).SingleOrDefaultAsync(x => x.Id == listId, ct)
            : null;
        // Sellable stock is read at the default location, for these products only.
        var available = await ShopFloor.SellableAsync(db, settings.DefaultLocationId, ids, ct);
        // When an approval is used, the discount cap follows the approver's role; otherwise it
        // follows the user's own.
        var cap = await limits.LimitAsync(actor.TenantId, (approval?.Actor ?? actor).Role, ct);

        var priced = new List<PricedLine>();
        // One label set is shared by all lines of the bill and handed to each measured line.
        var labels = new HashSet<string>();
        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            // A product missing for this tenant, or a unit that is not one of that product's
            // units, stops the whole pricing.
            var product = products.GetValueOrDefault(input.ProductId) ?? throw new NotFoundException("Product", input.ProductId);
            var unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                       ?? throw new NotFoundException("ProductUnit", input.UnitId);

            // An order bills each line at the price it was written at (§7.9.4).
            var order = orderLines is { } ol && i < ol.Count ? ol[i] : null;
            // Order lines are matched by position, so input line i uses order line i if the order
            // has that many. An order line's stored price, source, tier and note apply whatever
            // the quantity; otherwise PriceResolver works the price from the quantity passed in.
            ResolvedPrice Resolve(decimal qty) => order is not null
                ? new ResolvedPrice(order.UnitPrice, order.PriceSource, order.PriceTier, order.PriceNote)
                : PriceResolver.Resolve(new PriceRequest(unit, product.BaseUnit, today, tier, product.Prices, contracts, priceList)
                {
                    Qty = qty, ManualPrice = input.ManualPrice, QuantityBreaks = breaks, Promotions = promotions,
                    BrandId = product.BrandId, Category = product.Category,
                });

            var warnings = new List<string>();
            // A measured line may be rewritten before its base quantity and price are worked out,
            // so both use the measured quantity.
            if (input.Measure is { } measure)
                input = await MeasuredInputAsync(actor, input, measure, product, unit, Resolve, labels, warnings, ct);
            var baseQty = UnitConversion.ToBase(input.Qty, unit, product.AllowFractionalBase);
            var price = Resolve(input.Qty);
            var amounts = LineCalculator.Calculate(input.Qty, price.UnitPrice,
                new LineDiscount(input.DiscountPercent, input.DiscountAmount), product.TaxRate, inclusive);

            // The bill must state its own discount (§6.9), and a real one is checked against the
            // signed-in user's cap (§7.2) — a manager's approval can assume it instead.
            if (amounts.Discount > 0 && string.IsNullOrWhiteSpace(input.DiscountReason))
                throw new DomainException("discount.reason_required", $"Say why {product.DisplayName} is discounted.",
                    new Dictionary<string, object?> { [$"lines[{i}].discountReason"] = "Enter the reason for the discount." });
            // The cap is tested only when there is a discount, on the line's discount against its
            // gross.
            if (amounts.Discount > 0 && !DiscountLimitService.Covers(cap, amounts.Discount, amounts.Gross))
                throw new PermissionDeniedException("sale.discount",
                    $"A discount of {DiscountLimitService.Percent(amounts.Discount, amounts.Gross):0.##}% on {product.DisplayName} is above your limit. A manager can approve it.");

            // A product with no sellable stock entry is given 0 available.
            priced.Add(new PricedLine(product, unit, input, baseQty, price, amounts,
                available.GetValueOrDefault(product.Id)?.QtyBase ?? 0m, warnings, order));
        }

        return (priced, customer, tier, tier, inclusive);
    }

    /// <summary>
    /// Blank text gives null; other text is trimmed, then cut to max characters, so "  abcdef "
    /// with max 3 gives abc.
    /// </summary>
    private static string? Short(string? text, int max)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim().Length > max ? text.Trim()[..max] : text.Trim();

    public async Task<SaleDto> PostAsync(Actor actor, PostSaleRequest r, CancellationToken ct)
    {
        var sale = await PostAsync(actor, r, null, null, ct);
        // A PRAL sale left as a draft is reported once the write has finished, and the sale is
        // read again afterwards.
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
        // The permission check and the request hash both come before the write; the hash ties the
        // command id to this exact request.
        actor.Require("sale.post");
        var hash = RequestHash.Of(r);

        var saleId = await uow.WriteAsync(async () =>
        {
            // A command already recorded for sale.post returns the earlier sale id, so a repeated
            // request gets that sale back instead of a second bill.
            if (await guard.ExistingResultAsync(r.CommandId, "sale.post", hash, ct) is { } done)
                return done;

            await licence.EnsureCanPostAsync("sales", ct);

            // A null or empty line list is refused before anything else is read.
            if (r.Lines is not { Count: > 0 })
                throw new DomainException("sale.empty", "The bill has no items.");

            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);

            // No open shift, no sale (§7.17.1): the drawer and the report must agree.
            var counter = await db.Counters.AsNoTracking()
                              .SingleOrDefaultAsync(c => c.Id == r.CounterId && c.BranchId == actor.BranchId && c.IsActive, ct)
                          ?? throw new NotFoundException("Counter", r.CounterId);
            // The counter must be active and in the user's branch, and it must have an open shift,
            // which the sale then carries.
            var shift = await db.Shifts.AsNoTracking()
                            .SingleOrDefaultAsync(s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open, ct)
                        ?? throw new DomainException("shift.not_open", $"Open a shift on {counter.Name} before billing.");

            // The sale approval is matched on customer, tier and lines. When one is used, its
            // approver prices the bill and sets the discount cap.
            var approval = await approvals.UseAsync(actor, r.ApprovalId, "sale",
                ApprovalSubjects.Sale(r.CustomerId, r.PriceTier, r.Lines), ct);

            // An order's lines and prices are handed to pricing, and the counter is passed only
            // for a bill without an order.
            var (priced, customer, tier, _, inclusive) =
                await PriceAsync(approval?.Actor ?? actor, r.CustomerId, r.PriceTier, r.Lines, forPosting: true, ct,
                    // An order bills at the prices it was written at, whatever the counter says now.
                    counter: orderId is null ? counter : null, orderId: orderId, orderLines: orderLines,
                    approval: approval);

            // One clock reading serves the posting time, the business date and the held-bill
            // close.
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

            // Totals come from the priced lines, today's POS fee and the shop's cash rounding. An
            // exact 1247.50 rounded to 5 becomes 1250 with rounding +2.50, and 1242 becomes 1240
            // with -2.
            var totals = BillCalculator.Calculate(
                priced.Select(x => x.Amounts), await fiscal.PosFeeAsync(actor.TenantId, today, ct), settings.CashRounding);

            // Who the bill credits to is part of what the cash is put toward (§7.10.15): going in
            // as the walk-in says so, rather than leaving a half-finished record behind.
            var walkIn = ShopSettingsService.WalkInOf(settings);

            // A delivery bill can say who the driver takes it for beyond the person at the counter.
            var (buyerName, buyerPhone) = Buyer(r, customer, walkIn, totals.Total);

            // The sale is built before its number and lines; without a customer, the walk-in name
            // from settings is used.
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
                FiscalStatus = FiscalStatus.NotApplicable,
                CommandId = r.CommandId,
                StaffId = actor.StaffId,
                StaffName = actor.StaffName,
                Notes = r.Notes,
                OrderId = orderId,
            };
            // The bill number is drawn per branch, counter and business date.
            sale.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "sale", today, ct);

            // Line numbers start at 1 and follow the order of the priced lines.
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

                // Non-stock products cost 0. Every other line issues its base quantity from the
                // sale's location, and the cost StockLedger returns is stored on the line.
                line.Cost = x.Product.Kind == ProductKind.NonStock
                    ? 0m
                    : await stock.IssueAsync(actor, sale.LocationId, x.Product.Id, x.Product.DisplayName, x.BaseQty,
                        MovementType.Sale, source, snap, ct);

                sale.Lines.Add(line);
            }

            // Totals must be on the sale before payments are taken, since TakePaymentsAsync checks
            // the payments against sale.Total.
            sale.GrossTotal = totals.Gross;
            sale.DiscountTotal = totals.Discount;
            sale.TaxTotal = totals.Tax;
            sale.Rounding = totals.Rounding;
            sale.PosFee = totals.PosFee;
            sale.Total = totals.Total;

            var (payIds, creditApproval) = await TakePaymentsAsync(r, sale, actor, settings, customer, today, ct);

            // ---- The journal, in the same transaction -------------------------------------
            var draft = new JournalDraft();

            // Each payment is debited to its frozen account. Customer-account tenders carry the
            // customer as party, and only cash carries the shift.
            foreach (var p in sale.Payments)
                draft.Debit(payIds[p.Id], p.Amount,
                    partyType: SystemAccounts.IsCustomerAccount(p.Tender) ? PriveLio.Domain.Accounting.PartyType.Customer : null,
                    partyId: SystemAccounts.IsCustomerAccount(p.Tender) ? customer!.Id : null,
                    shiftId: p.Tender == Tender.Cash ? shift.Id : null, tender: p.Tender);

            // Sales take the lines' net, 2200 takes tax plus the POS fee, and cost moves from 1200
            // to 5000 at the cost issued above.
            draft.Credit("4000", sale.Lines.Sum(x => x.Net));
            draft.Credit("2200", sale.TaxTotal + sale.PosFee);     // what the government takes
            draft.Debit("5000", sale.Lines.Sum(x => x.Cost));
            draft.Credit("1200", sale.Lines.Sum(x => x.Cost));
            // Rounding lands on one side of 5300 only: +2.50 is credited there, and -2 is debited.
            draft.Credit("5300", Math.Max(0m, sale.Rounding));
            draft.Debit("5300", Math.Max(0m, -sale.Rounding));

            db.Sales.Add(sale);
            // The expiry override is audited only when ExpiredStockAsync reported a channel for
            // it.
            if (expiredHow is not null)
                audit.Record(actor, actor.TenantId, "sale.expired_override", "sale", sale.Id, before: null,
                    after: new
                    {
                        channel = expiredHow,
                        authorisedBy = expiredBy,
                        number = sale.Number,
                        items = expiredItems,
                    },
                    reason: ExpiryRules.Words(expiredItems));
            // The held bill named in the request is closed as sold, with this sale's id and
            // number.
            await HeldBillService.CloseAsync(db, r.HeldBillId, actor.BranchId, "sold", sale.Id, sale.Number, now, ct);
            await fiscal.EnqueueAsync(sale, ct);
            await journal.PostAsync(actor, today, "sale", sale.Id, sale.Number,
                $"Sale to {sale.CustomerName}", draft, ct);
            // The outbox event carries the location's name, the request hash and the held bill id.
            await outbox.AddAsync(actor, "sale.posted", "sale", sale.Id,
                EventPayload(sale, await StockPlaces.NameAsync(db, sale.LocationId, ct), hash, r.HeldBillId), ct);

            // The command result is recorded inside the same write. Each approval used is
            // completed against this sale only after everything else has been queued.
            guard.Record(actor, r.CommandId, "sale.post", hash, "sale", sale.Id);
            approval?.Complete("sale", sale.Id);
            creditApproval?.Complete("sale", sale.Id);
            expiryApproval?.Complete("sale", sale.Id);
            return sale.Id;
        }, ct);

        // The returned sale is read again after the write, whether it was just posted or replayed.
        return await PostedAsync(actor, saleId, ct);
    }
}
