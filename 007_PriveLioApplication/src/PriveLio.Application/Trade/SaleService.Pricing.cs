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

// Left out of the build: the pricing and weighing of a sale line as another generation of the code wrote them
// (product.ResolvePrice, TaxEngine, OrderUsage, ScaleLabel revisions). SaleService builds PriceAsync on
// PriceResolver and LineCalculator, and weighs a line with MeasuredInputAsync (SaleService.Quote.cs).
public sealed partial class SaleService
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

        // Prices can contain tax or not: one setting, both sides of the question —
        // a web order is priced by the same rule as the shop's own, so a delivery charge lifts the
        // same taxable base for both — and each line carries its own included/added state.
        var inclusive = settings.PricesIncludeTax;

        // An order is filled at the prices it was written at — a tier change after it was taken does
        // not move it. Set up front: the autofill that follows needs it.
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

            input = await MeasureAsync(actor, product, unit, input, input.Measure, Resolve, labels, warnings, forPosting, ct);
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
        HashSet<string> labelsOnBill, List<string> warnings, bool forPosting, CancellationToken ct)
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
                    input = input with { Qty = claim };
                    warnings.Add($"{product.DisplayName}: weighed at {input.Qty} {unit.Name}, agreed by a manager — charged at the shop's price for that weight.");
                    break;
                }

                // No one was asked, so nothing was agreed. The weight does not become the line: the
                // sale stops here until a manager accepts it (§7.9.9) — and the durable reference to
                // the person who has to settle it is the sale they are on.
                if (forPosting)
                    throw new DomainException("weight.unconfirmed",
                        $"{product.DisplayName} is off the bill until a manager accepts the weight the box printed at {claim} {unit.Name}.");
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

}
